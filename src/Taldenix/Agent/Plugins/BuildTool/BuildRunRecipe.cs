/*
 * Describes a build or install recipe and converts it to and from a JSON object so it can be
 * stored and read back. ToJson writes every field, nulls included. FromJson reverses that and
 * returns null instead of throwing when the shape is wrong: a non-string purpose, a missing steps
 * array, or any argv, workingDirectory, credential, value or baseline field that is not a JSON
 * string. Phases derives a progress list from the steps and purpose.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taldenix.Agent.Plugins.BuildTool;

// One caller-approved, interpreter-free build or test against a governed
// workspace: plain argument vectors run in order (no shell), each with the
// workspace it runs in and an optional package feed credential.

internal sealed record BuildRunRecipe( string Action, string Purpose, IReadOnlyList<BuildRunStep> Steps, string HostBundlePath, IReadOnlyDictionary<string, string>Values, BuildRunBaseline? Baseline = null )
{
  public const string HostInstall = "host-install";
  internal const string PluginInstall = "plugin-install";
  public string? PluginPackagePath { get; init; }

  /// <summary>
  /// Holds one "command" entry per step, then the purpose itself when it is an install purpose. For
  /// example, two steps with purpose host-install give command, command, host-install; any other
  /// purpose adds nothing.
  /// </summary>
  public IReadOnlyList<string> Phases
  {
    get
    {
      var phases = new List<string>();
      phases.AddRange( Steps.Select( _ => "command" ) );
      phases.AddRange( Purpose is HostInstall or PluginInstall ? [Purpose] : [] );
      return phases.AsReadOnly();
    }
  }

  public JsonObject ToJson() => Json( Action, Purpose, Steps, HostBundlePath, PluginPackagePath, Values, Baseline );

  public static BuildRunRecipe? FromJson( JsonNode? node )
  {
    if( node is not JsonObject o || o["purpose"]?.GetValueKind() is not JsonValueKind.String || o["steps"] is not JsonArray array )
    {
      return null;
    }

    var steps = new List<BuildRunStep>();

    foreach( var item in array )
    {
      // A credential property that is absent or JSON null passes; only a present non-string value
      // rejects the whole recipe.
      if( item is not JsonObject step || step["argv"] is not JsonArray arguments || Text( step["workingDirectory"] ) is not { } working || step["packageFeedCredential"] is JsonNode credentialNode && Text( credentialNode ) is null )
      {
        return null;
      }

      var argv = new List<string>();

      foreach( var argument in arguments )
      {
        if( Text( argument ) is not { } text )
        {
          return null;
        }

        argv.Add( text );
      }

      // Reading the credential again gives null for absent or JSON null, which matches how Json
      // writes a step without a credential.
      steps.Add( new BuildRunStep( argv, working, Text( step["packageFeedCredential"] ) ) );
    }

    var values = new Dictionary<string, string>( StringComparer.Ordinal );

    if( o["values"] is { } valuesNode )
    {
      if( valuesNode is not JsonObject valueObject )
      {
        return null;
      }

      foreach( var (name, value) in valueObject )
      {
        if( Text( value ) is not { } text )
        {
          return null;
        }

        // Keys compare ordinally, so names that differ only in case stay separate entries.
        values[name] = text;
      }
    }

    // A missing or null baseline reads as null; a present one must hold ownerKind and branch.
    BuildRunBaseline? baseline = null;

    if( o["baseline"] is { } baselineNode )
    {
      if( baselineNode is not JsonObject ownership || Text( ownership["ownerKind"] ) is not { } kind || Text( ownership["branch"] ) is not { } branch )
      {
        return null;
      }

      baseline = new BuildRunBaseline( kind, branch );
    }

    // PluginPackagePath is optional and stays null unless the property holds a string.
    return new BuildRunRecipe( Text( o["action"] )!, Text( o["purpose"] )!, steps, Text( o["hostBundlePath"] )!, values, baseline ) { PluginPackagePath = Text( o["pluginPackagePath"] ) };
  }

  static JsonObject Json
  (
    string action,
    string purpose,
    IReadOnlyList<BuildRunStep>steps,
    string? hostBundlePath,
    string? pluginPackagePath,
    IReadOnlyDictionary<string, string>values,
    BuildRunBaseline?baseline
  ) => new()
  {
    ["action"] = action,
    ["purpose"] = purpose,
    ["steps"] = new JsonArray( steps.Select
    (
      step => (JsonNode) new JsonObject
      {
        // Each argument becomes its own JSON string value in the same order, so FromJson reads
        // back the same argv vector.
        ["argv"] = new JsonArray( step.Argv.Select( argument => (JsonNode?) JsonValue.Create( argument ) ).ToArray() ),
        ["workingDirectory"] = step.WorkingDirectory,
        ["packageFeedCredential"] = step.PackageFeedCredential
      }
    ).ToArray() ),
    ["hostBundlePath"] = hostBundlePath,
    ["pluginPackagePath"] = pluginPackagePath,
    ["values"] = new JsonObject( values.Select( value => KeyValuePair.Create( value.Key, (JsonNode?) JsonValue.Create( value.Value ) ) ) ),
    ["baseline"] = baseline is null ? null : new JsonObject
    {
      ["ownerKind"] = baseline.OwnerKind,
      ["branch"] = baseline.Branch
    }
  };

  /// <summary>
  /// Gives a string only for a JSON value holding a string. Numbers, booleans, arrays, objects and
  /// null all give null, which FromJson treats as a missing or invalid field.
  /// </summary>
  static string? Text( JsonNode? node ) => node is JsonValue value && value.TryGetValue( out string? text ) ? text : null;
}
