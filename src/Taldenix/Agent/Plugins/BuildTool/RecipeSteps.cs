/*
 * Builds dotnet argument vectors for restore, build and test, and can wrap them in a
 * project-configured launcher instead of calling dotnet directly. Restore, Build and Test return
 * the dotnet arguments without the executable; Typed adds dotnet in front and applies the
 * launcher.
 */
using Taldenix.Agent.Host.AgenticTools.Common;

namespace Taldenix.Agent.Plugins.BuildTool;

using Taldenix.Agent.Sdk;

// Structured constructors for a project-authored [buildLauncher]: typed
// build/test/restore intents that a configured launcher shape wraps without
// an agent-authored shell string.

internal static class RecipeSteps
{
  public const string TrxLogger = "trx;LogFileName=result.trx";

  public static IReadOnlyList<string> Command( ICommandShell shell, string line ) => shell.CommandLine( line );

  /// <summary>
  /// Without a launcher the result is dotnet followed by the arguments. With a launcher, its
  /// executable comes first. Each part exactly equal to $argv is replaced by that whole dotnet
  /// vector, and other parts get $workspace substituted. For example, parts run, $workspace, $argv
  /// with workspace /w and arguments build x.sln give exe, run, /w, dotnet, build, x.sln. A
  /// launcher without $argv leaves the dotnet command out.
  /// </summary>
  public static IReadOnlyList<string> Typed( BuildLauncher? launcher, string workspace, IReadOnlyList<string> arguments )
  {
    var direct = new[] { "dotnet" }.Concat( arguments ).ToArray();
    if( launcher is null )
    {
      return direct;
    }

    List<string> argv = [BuildLaunchers.LauncherExecutable( launcher, workspace )];
    foreach( var part in launcher.Arguments )
    {
      if( part == "$argv" )
      {
        argv.AddRange( direct );
      }
      else
      {
        argv.Add( part.Replace( "$workspace", workspace, StringComparison.Ordinal ) );
      }
    }

    return argv;
  }

  public static IReadOnlyList<string> Restore( string target ) => ["restore", target];

  /// <summary>
  /// Options appear only when given. For example, a.sln, Release, no framework and restore false
  /// give build a.sln --configuration Release --no-restore.
  /// </summary>
  public static IReadOnlyList<string> Build( string target, string? configuration, string? framework, bool restore )
  {
    List<string> argv = ["build", target];
    if( configuration is not null )
    {
      argv.AddRange( ["--configuration", configuration] );
    }

    if( framework is not null )
    {
      argv.AddRange( ["--framework", framework] );
    }

    if( !restore )
    {
      argv.Add( "--no-restore" );
    }

    return argv;
  }

  public static IReadOnlyList<string> Test(
    string project,
    string configuration,
    string? framework,
    bool restore,
    bool noBuild,
    string reportsDirectory,
    string? filter
  )
  {
    List<string> argv = ["test", project, "--configuration", configuration];
    if( framework is not null )
    {
      argv.AddRange( ["--framework", framework] );
    }

    if( !restore )
    {
      argv.Add( "--no-restore" );
    }

    if( noBuild )
    {
      argv.Add( "--no-build" );
    }

    // Every test run writes a TRX log named result.trx into reportsDirectory.
    argv.AddRange( ["--logger", TrxLogger, "--results-directory", reportsDirectory] );
    if( filter is not null )
    {
      argv.AddRange( ["--filter", filter] );
    }

    return argv;
  }
}
