/*
 * Starts Rhino inside AutoCAD. On a cold start it first shows a loading screen. It then checks the
 * start-up logger and validates, in order, the Rhino core, the Rhino document for the requested
 * mode and the Grasshopper library. Failures are caught and logged, and on a cold start they are
 * also shown on the loading screen. Showing the Rhino window, waiting for the splash media and
 * closing the loading screen are separate calls left to the caller; they depend on the loading
 * screen that Launch may have created. Diagnostic lines go to a file only when a gate flag is on.
 */
using Rhino.Inside.AutoCAD.Core;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Rhino.Inside.AutoCAD.Services;
using Rhino.Inside.AutoCAD.UI.Resources.Models;
using System;
using System.IO;
using System.Threading;

namespace Rhino.Inside.AutoCAD.Interop
{
    public class RhinoLauncher : IRhinoLauncher
    {
        /// <summary>
        /// Host application; it supplies the manager, and the loading screen and alert dialog are
        /// built from it.
        /// </summary>
        private readonly IRhinoInsideAutoCadApplication _application;
        private readonly IRhinoInsideManager _rhinoInsideManager;
        /// <summary>
        /// Assigned only in Launch when Rhino core was not yet loaded; while null,
        /// WaitForSplashCompletion returns at once and CloseLoadingScreen does nothing.
        /// </summary>
        private LoadingScreenManager _loadingScreenManager;
        /// <summary>
        /// Format template whose single {0} placeholder receives the exception message in the catch
        /// of Launch.
        /// </summary>
        private const string _rhinoStartFailureMessage = "Unable to start Rhino, ensure you have Rhino installed and a valid licence. To validate this  \ntry running the Rhino application outside of AutoCAD and ensure it is  fully working. \nIf this issue persists contact us at support@vendor.example \n {0}";

        public RhinoLauncher(IRhinoInsideAutoCadApplication application)
        {
            _application = application;
            _rhinoInsideManager = application.RhinoInsideManager;
        }

        public void Launch(RhinoInsideMode mode)
        {
            // Read once before any work, so the same hot or cold decision governs both creating
            // the splash and, in the catch, whether the failure is shown on it.
            bool wasHot = IsRhinoCoreLoaded;
            Log("RhinoLauncher.Launch 开始, mode=" + mode + ", hotStart=" + wasHot);

            if (!wasHot)
            {
                _loadingScreenManager = new LoadingScreenManager(_application);
                _loadingScreenManager.Show();
                Log("RhinoLauncher: LoadingScreen.Show 完成");
            }
            else
            {
                Log("RhinoLauncher: 热启动，跳过加载屏");
            }

            try
            {
                var instance = RhinoCoreExtension.Instance;
                Log("RhinoLauncher: RhinoCoreExtension.Instance OK");
                var logger = instance.StartUpLogger;
                Log("RhinoLauncher: StartUpLogger HasError=" + logger.HasError);

                // An error already recorded during start-up skips all validation; the user only
                // sees its last message in an alert, and no exception is raised.
                if (logger.HasError)
                {
                    _application.ShowAlertDialog(logger.GetLastErrorMessage());
                }
                else
                {
                    Log("RhinoLauncher: 开始 ValidateRhinoCore");
                    // Validation runs core, then document, then Grasshopper; an exception at any
                    // step skips the remaining steps and lands in the catch below.
                    instance.ValidateRhinoCore();
                    Log("RhinoLauncher: ValidateRhinoCore 完成");

                    var rhino = _rhinoInsideManager.RhinoInstance;
                    Log("RhinoLauncher: 开始 ValidateRhinoDoc");
                    rhino.ValidateRhinoDoc(mode, logger);
                    Log("RhinoLauncher: ValidateRhinoDoc 完成");

                    var grasshopper = _rhinoInsideManager.GrasshopperInstance;
                    Log("RhinoLauncher: 开始 ValidateGrasshopperLibrary");
                    grasshopper.ValidateGrasshopperLibrary(logger);
                    Log("RhinoLauncher: ValidateGrasshopperLibrary 完成");

                    Log("RhinoLauncher: Launch 完成（窗口延迟显示+加载屏延迟关闭，由调用方控制）");
                }
            }
            catch (Exception ex)
            {
                Log("RhinoLauncher.Launch 异常: " + ex.GetType().Name + ": " + ex.Message);
                // On a hot start this call created no loading screen, so the failure reaches only
                // the logs.
                if (!wasHot)
                {
                    _loadingScreenManager?.ShowFailureMessage(string.Format(_rhinoStartFailureMessage, ex.Message));
                }
                // The exception is not rethrown, so Launch returns normally to the caller even
                // when startup failed.
                LoggerService.Instance.LogError(ex, "");
            }
        }

        public bool IsRhinoCoreLoaded
        {
            // Static state of the extension, so the answer does not depend on which launcher
            // instance asks.
            get => RhinoCoreExtension.IsRhinoCoreLoaded;
        }

        /// <summary>
        /// 阻塞等待加载屏动画播完（IsMediaPlayedToEnd 变 true），最多等 timeoutMs。
        /// 建议调用方用 Task.Run 包裹此方法，避免阻塞 UI 线程。
        /// 热启动 / 加载屏不存在时立刻返回。
        /// </summary>
        public void WaitForSplashCompletion(int timeoutMs)
        {
            try
            {
                if (_loadingScreenManager == null)
                {
                    Log("RhinoLauncher.WaitForSplashCompletion: 加载屏不存在，立即返回");
                    return;
                }
                // Polls every 50 ms until the deadline, so timeoutMs = 3000 checks the flag about
                // 60 times.
                // Elapsed time is taken as a difference, which stays right when TickCount wraps.
                int start = Environment.TickCount;
                while (unchecked(Environment.TickCount - start) < timeoutMs)
                {
                    if (_loadingScreenManager.IsMediaPlayedToEnd)
                    {
                        Log("RhinoLauncher.WaitForSplashCompletion: 动画播完");
                        return;
                    }
                    Thread.Sleep(50);
                }
                // Timeout and completion both end with a plain return, so the caller cannot tell
                // them apart.
                Log("RhinoLauncher.WaitForSplashCompletion: 超时（动画未播完，继续不阻塞）");
            }
            catch (Exception ex)
            {
                Log("RhinoLauncher.WaitForSplashCompletion 异常: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// 让 Rhino 窗口可见。
        /// 只负责 Rhino，不碰加载屏。
        /// </summary>
        public void ShowRhinoWindow()
        {
            try
            {
                Log("RhinoLauncher.ShowRhinoWindow 开始");
                // Any exception from the window manager is only logged, so a caller gets no sign
                // that the window stayed hidden.
                RhinoCoreExtension.Instance.WindowManager.ShowWindow();
                Log("RhinoLauncher.ShowRhinoWindow 完成");
            }
            catch (Exception ex)
            {
                Log("RhinoLauncher.ShowRhinoWindow 异常: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// 关闭加载屏。
        /// </summary>
        public void CloseLoadingScreen()
        {
            try
            {
                Log("RhinoLauncher.CloseLoadingScreen 开始");
                _loadingScreenManager?.Close();
                Log("RhinoLauncher.CloseLoadingScreen 完成");
            }
            catch (Exception ex)
            {
                Log("RhinoLauncher.CloseLoadingScreen 异常: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>调试：只在日志开关打开时写 pick-debug.log。</summary>
        private static void Log(string message)
        {
            // Returns before touching the file system when the gate is off.
            if (!GartaNexLogGate.Enabled) return;
            try
            {
                // The folder under the roaming application data path is created on every call;
                // CreateDirectory does nothing if it already exists.
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Grasshopper", "AlneVia");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "pick-debug.log"),
                    $"[{DateTime.Now:HH:mm:ss.fff}] RhinoLauncher: {message}\r\n");
            }
            catch { }
        }
    }

}
