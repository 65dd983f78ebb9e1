/*
 * Confirms a supply refill. OK copies the configured DOSING_SUPPLY_TIMES into
 * DOSING_SUPPLY_REMAINING and has the control manager update dosing. The window closes only when
 * both succeed; otherwise the error is shown as a toast and the window stays open.
 */
using PrilaNia;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Deodorization.Widgets
{
    /// <summary>
    /// SupplyWin.xaml 的交互逻辑
    /// </summary>
    public partial class SupplyWin : Window
    {
        public SupplyWin()
        {
            InitializeComponent();
            vClose.Click += (w, t) => { Close(); };
            vTop.MouseLeftButtonDown += (w, t) => { DragMove(); };
            vOk.Click += (w, t) => 
            {
                try
                {
                    var vValue = ConfigData.GetOne("DOSING_SUPPLY_TIMES");
                    ConfigData.UpdateValue("DOSING_SUPPLY_REMAINING", vValue);
                    NortaRo.CtrlManager.UpdateDosing();
                    Close(); 
                }
                catch (Exception e)
                {
                    TtUI.Toast.Show(e.Message);
                }
            };
            vNo.Click += (w, t) => { Close(); };
        }
    }
}
