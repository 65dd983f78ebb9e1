/*
 * Full-screen power menu that closes when its backdrop is clicked and offers shutdown and restart.
 * Both buttons refuse while dosing is still running, then ask for confirmation in a modal dialog.
 * The answer comes back through a local flag that the dialog's OK handler sets and that is read
 * after ShowDialog returns. On confirmation the core manager is stopped before the system shutdown
 * command is launched.
 */
using System.Windows;
using System.Windows.Controls;

namespace Deodorization.Widgets
{
    /// <summary>
    /// PowerWin.xaml 的交互逻辑
    /// </summary>
    public partial class PowerWin : Window
    {
        public PowerWin()
        {
            InitializeComponent();
            // Position, size and maximized state together make the window cover the primary
            // screen.
            Left = 0;
            Top = 0;
            Width = SystemParameters.PrimaryScreenWidth;
            Height = SystemParameters.PrimaryScreenHeight;
            WindowState = WindowState.Maximized;
            vBox.MouseLeftButtonUp += (w, t) => { Close(); };
            vShutDown.Click += (w, t) =>
            {
                // The dosing check comes first, so no confirmation is offered while dosing is
                // still running.
                if (NortaRo.CtrlManager.IsDosingRunning())
                {
                    TtUI.Toast.Show("还未结束加药过程");
                    return;
                }
                var vIsOk = false;
                TtUI.Choose vChoose = new TtUI.Choose();
                vChoose.SetMessage("确定关机？");
                vChoose.OK += () => { vIsOk = true; vChoose.Close(); };
                // ShowDialog blocks until the dialog closes, and closing it any way other than OK
                // leaves vIsOk false, so nothing happens.
                vChoose.ShowDialog();
                if (vIsOk)
                {
                    NortaRo.CoreManager.Stop();
                    // "/s /t 0" powers off with no delay, and the restart handler differs only in
                    // using "/r".
                    System.Diagnostics.Process.Start("shutdown", "/s /t 0");
                }
            };
            vRestart.Click += (w, t) =>
            {
                if (NortaRo.CtrlManager.IsDosingRunning())
                {
                    TtUI.Toast.Show("还未结束加药过程");
                    return;
                }
                var vIsOk = false;
                TtUI.Choose vChoose = new TtUI.Choose();
                vChoose.SetMessage("确定重启？");
                vChoose.OK += () => { vIsOk = true; vChoose.Close(); };
                vChoose.ShowDialog();
                if (vIsOk)
                {
                    NortaRo.CoreManager.Stop();
                    System.Diagnostics.Process.Start("shutdown", "/r /t 0");
                }
            };
        }
    }
}
