/*
 * Reports whether the current Windows identity is in the built-in Administrators role, and answers
 * false whenever that check throws instead of passing the error on.
 */
using System.Security.Principal;

namespace SelnoNor.App.Core.Native;

/// <summary>Проверка прав администратора (повышение выполняется точечно через <see cref="ElevatedRunner"/>).</summary>
public static class Elevation
{
    public static bool IsAdministrator()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }
}
