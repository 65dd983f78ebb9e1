/*
 * Password entry dialog: OK passes the typed text to the OK callback, if one is set, and closes.
 * The close button closes without calling it.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Deodorization.Widgets
{
    /// <summary>
    /// WifiPwd.xaml 的交互逻辑
    /// </summary>
    public partial class WifiPwd : Window
    {
        public Action<string> OK;
        public WifiPwd()
        {
            InitializeComponent();
            vClose.Click += (w, t) => { Close(); };
            vOK.Click += (w,t) => 
            {
                OK?.Invoke(vText.Text);
                Close();
            };
        }
    }
}
