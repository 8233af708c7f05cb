using System;

namespace IMS
{
    public class IMS_Fiscalization : System.ServiceProcess.ServiceBase
    {
        private System.Web.Http.SelfHost.HttpSelfHostServer _server = null;

        internal static System.ServiceModel.ServiceHost myServiceHost = null;

        protected static System.Net.Http.HttpClient LocalClient
        {
            get
            {
                if (_localClient == null)
                {
                    _localClient = new System.Net.Http.HttpClient
                    {
                        BaseAddress = new System.Uri(IMS.Core.GlobalVariables.LOCAL_URL)
                    };
                }
                return _localClient;
            }
        }

        IMSProcessor.IIMSService _Service = new IMSProcessor.IMSService();
        private static System.Net.Http.HttpClient _localClient = null;
        private static System.Net.Http.HttpClient _liveClient = null;
        private System.ComponentModel.IContainer components = null;

        private System.Timers.Timer tmrPostInvoice = new System.Timers.Timer();

        private System.Timers.Timer tmrPostLog = new System.Timers.Timer();

        private System.Timers.Timer tmrHeartbeat = new System.Timers.Timer();

        public IMS_Fiscalization()
        {
            InitializeComponent();

            tmrPostInvoice.Elapsed += new System.Timers.ElapsedEventHandler(this.tmrPostInvoice_Elapsed);
            tmrPostInvoice.Interval = IMS.Core.GlobalVariables.TIME_RECORD * 1000 * 60;
            tmrPostInvoice.AutoReset = false;
            tmrPostInvoice.Enabled = true;

            tmrPostLog.Elapsed += new System.Timers.ElapsedEventHandler(this.tmrPostLog_Elapsed);
            tmrPostLog.Interval = IMS.Core.GlobalVariables.TIME_LOG * 1000 * 60;
            tmrPostLog.AutoReset = false;
            tmrPostLog.Enabled = true;

            tmrHeartbeat.Elapsed += new System.Timers.ElapsedEventHandler(this.tmrHeartbeat_Elapsed);
            tmrHeartbeat.Interval = IMS.Core.GlobalVariables.TIME_HEARTBEAT * 1000 * 60;
            tmrHeartbeat.AutoReset = false;
            tmrHeartbeat.Enabled = true;
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                var config = new System.Web.Http.SelfHost.HttpSelfHostConfiguration(IMS.Core.GlobalVariables.LOCAL_URL);

                System.Web.Http.CorsHttpConfigurationExtensions.EnableCors(config);
                config.MaxBufferSize = 250000000;
                config.MaxReceivedMessageSize = 250000000;
                config.HostNameComparisonMode = System.ServiceModel.HostNameComparisonMode.Exact;
                // each waiting receive holds a pool thread under Mono: the default of 100 per core starves the pool
                config.MaxConcurrentRequests = 10;
                System.Web.Http.HttpRouteCollectionExtensions.MapHttpRoute(config.Routes, "DefaultApi", "api/{controller}/{action}/{id}", new { id = System.Web.Http.RouteParameter.Optional });

                _server = new System.Web.Http.SelfHost.HttpSelfHostServer(config);
                _server.OpenAsync().Wait();

                var response = LocalClient.GetAsync(LocalClient.BaseAddress + "api/IMSFiscal/Get").Result;

                if (response.IsSuccessStatusCode)
                {
                    _Service.Log(new IMS.Core.Logs() { Message = IMS.Core.GlobalVariables.DATE + "IMS Component has been started", TypeId = (int)IMS.Core.GlobalEnums.EventLogType.Info, IsSynced = false });
                    _Service.Log(new IMS.Core.Logs() { Message = IMS.Core.GlobalVariables.DATE + IMS.Core.Messages.VERSION + ": " + IMS.Core.GlobalVariables.VERSION, TypeId = (int)IMS.Core.GlobalEnums.EventLogType.Heartbeat, IsSynced = false });
                    _Service.CheckForUpdate();

                    _Service.BackupFile();
                }

                if (myServiceHost != null)
                {
                    myServiceHost.Close();
                }

                myServiceHost = new System.ServiceModel.ServiceHost(typeof(TcpService));
                myServiceHost.Open();
            }
            catch (Exception ex)
            {
                _Service.Log(new IMS.Core.Logs() { Message = IMS.Core.GlobalVariables.DATE + "OnStart(string[] args): " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message), TypeId = (int)IMS.Core.GlobalEnums.EventLogType.Exception, IsSynced = false });
            }
        }

        protected override void OnStop()
        {
            if (_server != null)
            {
                _server.CloseAsync().Wait();
                _server.Dispose();
            }

            if (myServiceHost != null)
            {
                myServiceHost.Close();
            }

            if (tmrPostInvoice.Enabled)
            {
                tmrPostInvoice.Stop();
            }

            if (tmrPostLog.Enabled)
            {
                tmrPostLog.Stop();
            }

            if (tmrHeartbeat.Enabled)
            {
                tmrHeartbeat.Stop();
            }

            _Service.Log(new IMS.Core.Logs() { Message = IMS.Core.GlobalVariables.DATE + "IMS Component has been stopped by user", TypeId = (int)IMS.Core.GlobalEnums.EventLogType.Stop, IsSynced = false });
        }

        private void tmrPostInvoice_Elapsed(object sender, EventArgs e)
        {
            try
            {
                tmrPostInvoice.Stop();
                tmrPostInvoice.Interval = IMS.Core.GlobalVariables.TIME_RECORD * 1000 * 60;

                _Service.PostBulkInvoices();
            }
            catch
            {
            }
            finally
            {
                tmrPostInvoice.Start();
            }
        }

        private void tmrPostLog_Elapsed(object sender, EventArgs e)
        {
            try
            {
                tmrPostLog.Stop();
                tmrPostLog.Interval = IMS.Core.GlobalVariables.TIME_LOG * 1000 * 60;

                _Service.LoadDatabaseMetaData();
                _Service.PostLog();
                _Service.UploadBackupDbDataToServer();
            }
            catch
            {
            }
            finally
            {
                tmrPostLog.Start();
            }
        }

        private void tmrHeartbeat_Elapsed(object sender, EventArgs e)
        {
            try
            {
                tmrHeartbeat.Stop();
                tmrHeartbeat.Interval = IMS.Core.GlobalVariables.TIME_HEARTBEAT * 1000 * 60;

                _Service.PostHeartbeat();
                IMS.Core.GlobalMethods.StartService("ServiceUpdater");
            }
            catch
            {
            }
            finally
            {
                tmrHeartbeat.Start();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "TcpService";
        }
    }
}
