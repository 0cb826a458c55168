/*
 * Enumerations naming which overlay sheet shows and where a shell pane sits.
 */
using Avalonia.Controls;

namespace Taldenix.Agent.Host.Ui.Shell;
public enum OverlaySheet { None, Settings, Access, SystemDashboard }
public enum ShellPaneSide { Sidebar, Dock, Bottom }
