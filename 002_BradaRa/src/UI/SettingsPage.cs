/*
 * Lists the settings pages; OpenSettings on IChatHost defaults to Assistant.
 */
namespace BradaRa.UI
{
    public enum SettingsPage { Account, Assistant, Security, Rendering, History, Office }
}
