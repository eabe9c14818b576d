/*
 * Selects between the two authentication flows, login and registration.
 */
namespace SelnoNor.App.Ui.Auth;

public enum AuthMode
{
    Login,
    Register
}
