/*
 * Lists theme choices: follow the system, or force light or dark.
 */
namespace Ixtevia.PingPro.Core.Domain;

public enum ThemePreference
{
    System = 0,

    Light = 1,

    Dark = 2
}
