using System.Windows;

namespace Calnolin.Client;

/// <summary>
/// 程序入口（Main 由 App.xaml 生成）。StartupUri 在调度器运行后才创建 MainWindow，
/// 主视图模型因此建在 UI 线程上。
/// </summary>
public partial class App : Application
{
}
