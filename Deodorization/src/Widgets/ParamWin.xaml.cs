/*
 * Dialog for dosing and blowing parameters. On load it reads six config keys in one
 * ConfigData.GetByKeys call and shows each value on its button. Clicking a button opens a NumKey
 * pad limited to that field's range. On OK, setKeyboard writes the value to the matching key. The
 * four dosing keys then call CtrlManager.UpdateDosing; the two blowing keys are only stored.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using NortaRo;
using PrilaNia;
using TtUI;

namespace Deodorization.Widgets {
    /// <summary>
    /// ParamWin.xaml 的交互逻辑
    /// </summary>
    public partial class ParamWin : Window {
        public ParamWin() {
            InitializeComponent();

            vClose.Click += (w, t) => {
                Close();
            };
            vTop.MouseLeftButtonDown += (w, t) => {
                DragMove();
            };
            this.Loaded += (w, t) => {
                // Each key is indexed directly, so every key read below must appear in this list.
                Dictionary<string, object> config = ConfigData.GetByKeys(new List<string>() { "AUTO_DOSING_TOP", "AUTO_DOSING_USE", "DOSING_SWITCH_TIME", "DOSING_SUPPLY_TIMES", "BLOWING_TIME_MAX", "BLOWING_GAP_MIN" });
                vAutoDosingTop.Content = config["AUTO_DOSING_TOP"].ToString();
                vAutoDosingUse.Content = config["AUTO_DOSING_USE"].ToString();
                vDosingSwitchTime.Content = config["DOSING_SWITCH_TIME"].ToString();
                vDosingSupplyTimes.Content = config["DOSING_SUPPLY_TIMES"].ToString();
                vBlowingTimeMax.Content = config["BLOWING_TIME_MAX"].ToString();
                vBlowingGapMin.Content = config["BLOWING_GAP_MIN"].ToString();
            };

            // Ranges by field: supply times 1–99, dosing top 1–999, dosing use 1–9999, switch time
            // 0–200, blowing gap 0–999, blowing max 1–9999.
            vDosingSupplyTimes.Click += (w, t) => {
                setKeyboard(w as UIElement, 0, 1, 99);
            };

            vAutoDosingTop.Click += (w, t) => {
                setKeyboard(w as UIElement, 0, 1, 999);
            };

            vAutoDosingUse.Click += (w, t) => {
                setKeyboard(w as UIElement, 0, 1, 9999);
            };

            vDosingSwitchTime.Click += (w, t) => {
                setKeyboard(w as UIElement, 0, 0, 200);
            };

            vBlowingGapMin.Click += (w, t) => {
                setKeyboard(w as UIElement, 0, 0, 999);
            };

            vBlowingTimeMax.Click += (w, t) => {
                setKeyboard(w as UIElement, 0, 1, 9999);
            };
        }

        /// <summary>
        /// Shows a modal pad and, on OK, updates the button text and saves the value under the key
        /// chosen by which button was passed in.
        /// </summary>
        private void setKeyboard(UIElement control, int place, double min, double max) {
            NumKey key = new NumKey();
            // The pad starts at 0, not at the field's current value.
            key.SetNum(0);
            key.SetPlace(place);
            key.SetMin(min);
            key.SetMax(max);
            key.Ok += (s, w) => {
                (control as Button).Content = w.ToString();
                // Buttons are matched by reference to pick the config key.
                if(control == vAutoDosingTop) {
                    ConfigData.UpdateValue("AUTO_DOSING_TOP", w);
                    CtrlManager.UpdateDosing();
                }
                else if(control == vAutoDosingUse) {
                    ConfigData.UpdateValue("AUTO_DOSING_USE", w);
                    // Keeps the stored surplus at or below use × 60. For example, use 5 gives a
                    // cap of 300, so a current surplus of 420 is lowered to 300, while 250 is left
                    // unchanged.
                    int surplusMax = (int)(w) * 60;
                    if(CtrlManager.AutoDosingSurplus > surplusMax) {
                        ConfigData.UpdateValue("AUTO_DOSING_SURPLUS", surplusMax);
                    }
                    // UpdateDosing runs after both writes, so it sees the clamped surplus.
                    CtrlManager.UpdateDosing();
                }
                else if(control == vDosingSwitchTime) {
                    ConfigData.UpdateValue("DOSING_SWITCH_TIME", w);
                    CtrlManager.UpdateDosing();
                }
                else if(control == vDosingSupplyTimes) {
                    ConfigData.UpdateValue("DOSING_SUPPLY_TIMES", w);
                    CtrlManager.UpdateDosing();
                }
                else if(control == vBlowingTimeMax) {
                    ConfigData.UpdateValue("BLOWING_TIME_MAX", w);
                }
                else if(control == vBlowingGapMin) {
                    ConfigData.UpdateValue("BLOWING_GAP_MIN", w);
                }
                // The pad closes only on OK; closing it any other way leaves the button text and
                // config untouched.
                key.Close();
            };
            key.ShowDialog();
        }
    }
}
