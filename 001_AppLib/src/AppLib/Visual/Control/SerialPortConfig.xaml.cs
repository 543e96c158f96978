/*
 * WPF user control code-behind whose constructor only builds the layout declared in its paired
 * XAML.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


using WpfLib;
using UtilsLib;

namespace AppLib.Visual.Control {
    /// <summary>
    /// SerialPortConfig.xaml 的交互逻辑
    /// </summary>
    public partial class SerialPortConfig : UserControl {
        public SerialPortConfig() {
            // Named child elements stay unset until this call loads the XAML.
            InitializeComponent();
        }
    }
}
