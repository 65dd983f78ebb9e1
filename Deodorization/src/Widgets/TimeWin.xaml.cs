/*
 * Edits the blowing start or end time. The caller picks which one through IsStart, which also sets
 * the title and prefills the fields. The hour and minute buttons open a numeric keypad limited to
 * 0–23 and 0–59. OK joins both fields as "hour:minute", writes the result to BLOWING_START or
 * BLOWING_END, and has the control manager update blowing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TtUI;

namespace Deodorization.Widgets
{
    /// <summary>
    /// TimeWin.xaml 的交互逻辑
    /// </summary>
    public partial class TimeWin : Window
    {
        /// <summary>
        /// Defaults to false, so if IsStart is never called, OK writes BLOWING_END.
        /// </summary>
        private bool mIsStart;
        public TimeWin()
        {
            InitializeComponent();
            vClose.Click += (w, t) => { Close(); };
            vTop.MouseLeftButtonDown += (w, t) => { DragMove(); };
            vOK.Click += (w,t) => 
            {
                try
                {
                    // Hour "07" and minute "05" are saved as "07:05".
                    var vValue = string.Format("{0}:{1}", vHour.Content.ToString(), vMinute.Content.ToString());
                    if (mIsStart)
                    {
                        PrilaNia.ConfigData.UpdateValue("BLOWING_START", vValue);
                    }
                    else
                    {
                        PrilaNia.ConfigData.UpdateValue("BLOWING_END", vValue);
                    }
                    // The configuration is written before UpdateBlowing is called, and the window
                    // closes only if neither step throws.
                    NortaRo.CtrlManager.UpdateBlowing();
                    Close();
                }
                catch (Exception e)
                {
                    Toast.Show(e.Message);
                }
            };

            vHour.Click += (w,t)=>
            {
                NumKey vKey = new NumKey();
                vKey.SetPlace(0);
                vKey.SetMax(23);
                vKey.SetMin(0);
                vKey.Ok += (s, e) =>
                {
                    // The "00" format pads single digits, so 7 appears as "07".
                    vHour.Content = e.ToString("00");
                    vKey.Close();
                };
                vKey.ShowDialog();
            };

            vMinute.Click += (w, t) =>
            {
                NumKey vKey = new NumKey();
                vKey.SetPlace(0);
                vKey.SetMax(59);
                vKey.SetMin(0);
                vKey.Ok += (s, e) =>
                {
                    vMinute.Content = e.ToString("00");
                    vKey.Close();
                };
                vKey.ShowDialog();
            };
        }
        /// <summary>
        /// Call this after construction and before showing, since it sets the field that OK uses to
        /// choose the key.
        /// </summary>
        public void IsStart(bool isStart)
        {
            mIsStart = isStart;
            if (mIsStart)
            {
                vTitle.Text = "开始时间";
                vHour.Content = NortaRo.CtrlManager.BlowingStart.ToString("hh");
                vMinute.Content = NortaRo.CtrlManager.BlowingStart.ToString("mm");
            }
            else
            {
                vTitle.Text = "结束时间";
                vHour.Content = NortaRo.CtrlManager.BlowingEnd.ToString("hh");
                vMinute.Content = NortaRo.CtrlManager.BlowingEnd.ToString("mm");
            }
        }
    }
}
