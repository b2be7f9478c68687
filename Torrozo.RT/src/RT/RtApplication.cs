/*
 * Runs the RT server as a tray application. The constructor holds a named mutex so that only one
 * instance runs, then brings up the core managers in dependency order. If any step throws, it
 * shows the error and exits the process. On success it shows a tray icon with Login and Exit
 * items. Exit asks for confirmation, removes the icon, stops the login view's updates, shuts the
 * managers down in roughly reverse order and ends the process. The UI culture starts as en-US and
 * is switched to the configured language once system settings have loaded.
 */
namespace Torrozo.RT
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Windows.Forms;
    using Torrozo.Common.Util;
    using Torrozo.Core.Account;
    using Torrozo.Core.Backend;
    using Torrozo.Core.RT.ConfigCenter;
    using Torrozo.Core.RT.DataCenter;
    using Torrozo.Core.RT.DataCollection;
    using Torrozo.Core.RT.DBCore;
    using Torrozo.Core.RT.Event;
    using Torrozo.Core.RT.Fsm;
    using Torrozo.Core.RT.IOCore;
    using Torrozo.Core.RT.Job;
    using Torrozo.Core.RT.Key;
    using Torrozo.Core.RT.Log;
    using Torrozo.Core.RT.OperationCenter;
    using Torrozo.Core.RT.RecipeCenter;
    using Torrozo.Core.RT.SCCore;
    using Torrozo.Core.Util;
    using Torrozo.Core.WCF;
    using Torrozo.RT.FactoryAutomation;
    using Torrozo.RT.Module;
    using Torrozo.Triton160.RT;
    using Torrozo.Triton160.RT.Device;
    using Torrozo.Triton160.RT.WCF;
    using Torrozo.Triton160.Common;
    using Torrozo.Triton160.RT.Module;

    /// <summary>
    /// Torrozo RT的应用程序上下文，主要用于管理Icon在托盘中的操作
    /// </summary>
    internal class RtApplication : ApplicationContext
    {
        /// <summary>
        /// 判断是否打开应用程序互斥对象
        /// </summary>
        private static System.Threading.Mutex _mutex;

        /// <summary>
        /// RT的图标
        /// </summary>
        private NotifyIcon _notifyIcon = new NotifyIcon();

        /// <summary>
        /// 初始化一个<see cref="RtApplication"/>类型的新实例
        /// </summary>
        public RtApplication()
        {
            // Must run first. If another instance holds the mutex, the process exits here before
            // any manager starts.
            CheckAnotherInstanceRunning("Triton160.RT");
            if (!Init())
            {
                // Init has already shown the failure message, so the process simply ends.
                Environment.Exit(0);
            }

            this.InitIconDisplay();
        }

        /// <summary>
        /// 析构函数，清理实例
        /// </summary>
        ~RtApplication()
        {
            // Runs on the finalizer thread, if at all; the exit path in ConfirmExit terminates the
            // managers itself before it calls Environment.Exit.
            this.Terminate();
        }

        /// <summary>
        /// 系统初始化
        /// </summary>
        /// <returns>系统初始化结果</returns>
        public bool Init()
        {
            try
            {
                // 初始化资源
                global::Torrozo.RT.Properties.Resources.Culture = new CultureInfo("en-US");
                // Logging and configuration come up first so that later steps can log and read
                // settings.
                Singleton<LogManager>.Instance.Initialize();
                Singleton<ConfigManager>.Instance.Initialize();

                // Throws if the configuration has no "PostgreSQL" entry; the catch then reports
                // the failure.
                string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["PostgreSQL"].ConnectionString;
                string dbName = "triton160db";
                string sqlScriptFile = PathManager.GetCfgDir() + "SqlUpdate.sql";
                Singleton<DatabaseManager>.Instance.Initialize(connectionString, dbName, sqlScriptFile);

                Singleton<EventManager>.Instance.Initialize(PathManager.GetCfgDir() + "EventDefine.xml", true, true, false, PathManager.GetCfgDir() + "RtEventDefine.xml");

                Singleton<OperationManager>.Instance.Initialize();
                Singleton<DataManager>.Instance.Initialize();

                Singleton<RecipeFileManager>.Instance.Initialize(new RtRecipeFileContext());
                Singleton<WcfServiceManager>.Instance.Initialize(
                    typeof(AccountService),
                    typeof(InvokeService),
                    typeof(QueryDataService),
                    typeof(RecipeService));
                // A false result is turned into an exception so that it takes the same reporting
                // and exit path as other failures.
                if (!Singleton<SCManager>.Instance.Initialize())
                {
                    throw new Exception("SC System Initialize false.");
                }

                // Needs SCManager loaded above; 2 selects zh-CN, and anything else selects en-US.
                UpdateCultureResource((int)SC.GetItemValue("System_Language") == 2 ? "zh-CN" : "en-US");

                Singleton<LeakCheckResultManager>.Instance.Initialize();

                string interLockFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Config\", "Interlock.triton160.xml");

                Dictionary<string, string> ioTcpGroupDefines = new Dictionary<string, string>();
                Dictionary<string, int[]> ioConnectParams = new Dictionary<string, int[]>();
                {
                    string localDefinePath = "_ioDefineTriton160.xml";
                    if (!string.IsNullOrEmpty(localDefinePath))
                    {
                        // Registers the local IO group definition file under the key "local" with
                        // its connection parameters.
                        ioTcpGroupDefines.Add("local", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Config\", localDefinePath));
                        ioConnectParams.Add("local", new int[] { 20, 0, 2000, 1000 });
                    }

                    string remoteDefinePath = "";
                    if (!string.IsNullOrEmpty(remoteDefinePath))
                    {
                        ioTcpGroupDefines.Add("remote", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Config\", remoteDefinePath));
                        ioConnectParams.Add("remote", new int[] { 0, 0, 0, 0 });
                    }
                }

                List<string> logicDiList = new List<string>();
                // Collects the public field names of LogicDi by reflection and passes them to the
                // IO manager as the logic input names.
                foreach (var field in typeof(LogicDi).GetFields())
                {
                    logicDiList.Add(field.Name);
                }

                // IO groups and interlocks must exist before the device model is built on top of
                // them.
                Singleton<IOGroupManager>.Instance.Initialize(ioTcpGroupDefines, interLockFile, ioConnectParams, logicDiList);

                Singleton<DeviceManager>.Instance.Initialize(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Config\", "DeviceModel.Hz.xml"),"Triton160");

                // RTEntity comes after devices because its commands act on them through DEVICE and
                // DeviceModel.
                Singleton<RTEntity>.Instance.Initialize();

                Singleton<DataCollectionManager>.Instance.Initialize(new RtDataCollectionCallback());

                Singleton<JobManager>.Instance.Initialize();

                RtInstance.SetDefaultConfig();


                // Uses the PLC clock from the device model, so it must follow DeviceManager.
                Singleton<KeyManager>.Instance.Initialize(DeviceModel.PlcDateTime);

                // Factory automation starts last; RTEntity forwards events to it once running.
                Singleton<FaManager>.Instance.Initialize();
                
            }
            catch (Exception ex)
            {
                MessageBox.Show("System Initialize Failed, please check the log file for detail information. \r\n" + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// 系统释放资源
        /// </summary>
        public void Terminate()
        {
            try
            {
                // Factory automation stops first and the database last. Any exception is logged
                // once, and the managers after the one that threw are not terminated.
                Singleton<FaManager>.Instance.Terminate();
                Singleton<JobManager>.Instance.Terminate();
                Singleton<RTEntity>.Instance.Terminate();
                Singleton<DeviceManager>.Instance.Terminate();
                Singleton<IOGroupManager>.Instance.Terminate();
                Singleton<SCManager>.Instance.Terminate();
                Singleton<DataCollectionManager>.Instance.Terminate();
                Singleton<WcfServiceManager>.Instance.Terminate();
                Singleton<EventManager>.Instance.Terminate();
                Singleton<LogManager>.Instance.Terminate();
                Singleton<DatabaseManager>.Instance.Terminate();
                
            }
            catch (Exception ex)
            {
                LOG.Write(ex);
            }
        }

        /// <summary>
        /// 检查指定名称应用程序是否已打开
        /// </summary>
        /// <param name="appName">应用程序名称</param>
        private void CheckAnotherInstanceRunning(string appName)
        {
            bool result;
            // Requests initial ownership of a system-wide named mutex. result is false when the
            // name already exists. The static field keeps the mutex reachable for the life of the
            // process.
            _mutex = new System.Threading.Mutex(true, appName, out result);
            if (!result)
            {
                try
                {
                    // Waits up to one second to acquire it, which covers a previous instance that
                    // is still shutting down.
                    result = _mutex.WaitOne(1000);
                }
                catch (System.Threading.AbandonedMutexException)
                {
                    // The instance that held it ended without releasing it; this launch owns it now.
                    result = true;
                }
                if (!result)
                {
                    string strErr = appName + " is already running，can not start again";
                    MessageBox.Show(strErr, appName + " Launch Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Exits before Init runs, so nothing has been started.
                    Environment.Exit(0);
                }
            }
        }

        /// <summary>
        /// 初始化托盘的Icon显示
        /// </summary>
        private void InitIconDisplay()
        {
            // The "&L" and "&Q" in the texts make L and Q the menu access keys.
            MenuItem loginItem = new MenuItem(string.Format("Login {0} RT Server(&L)", "Triton160"), new EventHandler(ConfirmLogin));
            MenuItem exitItem = new MenuItem(string.Format("Exit {0} RT Server(&Q)", "Triton160"), new EventHandler(ConfirmExit));
            this._notifyIcon.Icon = global::Torrozo.RT.Properties.Resources.logo;
            this._notifyIcon.ContextMenu = new ContextMenu(new MenuItem[] { loginItem, exitItem });
            // The icon appears in the tray only once Visible is set.
            this._notifyIcon.Visible = true;
            this._notifyIcon.Text = string.Format("{0} RT Server", "Triton160");
        }

        /// <summary>
        /// 弹出登录的界面
        /// </summary>
        /// <param name="sender">登录点击的对象</param>
        /// <param name="e">消息参数</param>
        private void ConfirmLogin(object sender, EventArgs e)
        {
            LOG.Write("user login server");
            UserLoginView.Display();
        }

        /// <summary>
        /// 弹出退出系统的提示
        /// </summary>
        /// <param name="sender">退出对象</param>
        /// <param name="e">消息参数</param>
        private void ConfirmExit(object sender, EventArgs e)
        {
            if (MessageBox.Show(string.Format("are you sure you want to exit {0} RT server?", "Triton160"), "", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // Disposing the icon removes it from the tray before the process ends.
                this._notifyIcon.Dispose();

                UserLoginView.StopUpdate();

                // The managers are shut down here, before the process exits.
                this.Terminate();
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// 更新国际化资源
        /// </summary>
        /// <param name="culture">国际化语言对象</param>
        public static void UpdateCultureResource(string culture)
        {
            // Switches this assembly's resources and the core library's resources to the same
            // culture. Init calls this after settings load, and the OP_SC_SET command calls it
            // when the language setting changes.
            global::Torrozo.RT.Properties.Resources.Culture = new CultureInfo(culture);
            Torrozo.Core.Utilities.CultureSupported.UpdateCoreCultureResource(culture);
        }
    }
}
