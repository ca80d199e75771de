using System.Windows;

namespace Example01_DoubleAnimationUKF
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
    }
}
