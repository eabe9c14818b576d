using System.Windows;
using System.Windows.Controls;

namespace SelnoNor.App.Ui.Vpn;

/// <summary>
/// VPN-вкладка главного окна: сервер, подписка, кнопка Подключить/Отключить, статус, трафик.
/// Привязки и команды — в <see cref="VpnViewModel"/>.
/// </summary>
public partial class VpnView : UserControl
{
    /// <summary>
    /// No code-behind logic; all behaviour is in VpnViewModel.
    /// </summary>
    public VpnView()
    {
        InitializeComponent();
    }
}
