/*
 * Optional chrome settings (corner radii, up to two panel shadows and a link underline flag) are
 * checked and turned into named Avalonia resource values. Resources runs Validate first, so bad
 * input throws InvalidDataException before any resource is produced. Unset radii are derived from
 * the control radius, which falls back to 10 px.
 */
using System.Collections.Immutable;
namespace Taldenix.Agent.Host.Core.Theming;
public sealed record ThemeShadowLayer(double X,double Y,double Blur,double Spread,string Colour,double Opacity);
public sealed record ThemeChrome(double? ControlRadiusPx=null,double? SmallRadiusPx=null,double? MediumRadiusPx=null,double? LargeRadiusPx=null,double? ExtraLargeRadiusPx=null,double? PanelRadiusPx=null,IReadOnlyList<ThemeShadowLayer>? PanelShadows=null,double? PromptCardRadiusPx=null,bool? UnderlineLinks=null)
{
 const double DefaultRadius=10;
 internal ThemeChrome Validate()
 {
  foreach(var value in new[]{ControlRadiusPx,SmallRadiusPx,MediumRadiusPx,LargeRadiusPx,ExtraLargeRadiusPx,PanelRadiusPx,PromptCardRadiusPx})
   if(value is {} v&&(!double.IsFinite(v)||v<0||v>64))throw new System.IO.InvalidDataException("Theme radii must be finite values from 0 to 64 px.");
  if((PanelShadows?.Count??0)>2) throw new System.IO.InvalidDataException("A theme panel supports at most two shadows.");
  // A shadow layer needs a non-null value, X, Y and Spread within ±64, Blur from 0 to 64, Opacity
  // from 0 to 1, and a colour of '#' followed by six hex digits.
  foreach(var shadow in PanelShadows??[]) if(shadow is null||!FiniteRange(shadow.X,-64,64)||!FiniteRange(shadow.Y,-64,64)||!FiniteRange(shadow.Blur,0,64)||!FiniteRange(shadow.Spread,-64,64)||!FiniteRange(shadow.Opacity,0,1)||shadow.Colour?.Length!=7||shadow.Colour[0]!='#'||!shadow.Colour.Skip(1).All(char.IsAsciiHexDigit))throw new System.IO.InvalidDataException("Invalid theme panel shadow.");
  // Copying into an immutable array means later changes to the caller's list cannot alter the
  // validated shadows.
  return this with{PanelShadows=PanelShadows?.ToImmutableArray()};
 }
 static bool FiniteRange(double value,double minimum,double maximum)=>double.IsFinite(value)&&value>=minimum&&value<=maximum;
 internal IEnumerable<(string Key,object Value)> Resources()
 {
  // Because this is an iterator, validation and its exceptions happen on first enumeration, not
  // when Resources is called.
  var valid=Validate();
  double radius=valid.ControlRadiusPx??DefaultRadius;
  // With ControlRadiusPx 3 and nothing else set: sm is max(0, -1) = 0, md is 1, lg is 3, xl is 7,
  // and prompt card is 3. Panel and shell radii default to 0, not to the control radius.
  var defaults=new[]{("radius",radius),("radius-sm",valid.SmallRadiusPx??Math.Max(0,radius-4)),("radius-md",valid.MediumRadiusPx??Math.Max(0,radius-2)),("radius-lg",valid.LargeRadiusPx??radius),("radius-xl",valid.ExtraLargeRadiusPx??radius+4),("radius-panel",valid.PanelRadiusPx??0),("shell-radius",valid.PanelRadiusPx??0),("prompt-card-radius",valid.PromptCardRadiusPx??radius)};
  foreach(var(key,value)in defaults)yield return(key,new Avalonia.CornerRadius(value));
  var shadows=valid.PanelShadows??[];
  // The first layer is the primary shadow and the rest go in the extra array. With no layers, a
  // default BoxShadow is used.
  yield return("shadow-panel",new Avalonia.Media.BoxShadows(shadows.Count==0?default:Shadow(shadows[0]),shadows.Skip(1).Select(Shadow).ToArray()));
  yield return("link-underline",valid.UnderlineLinks??false);
 }
 /// <summary>
 /// Opacity 0.5 gives 127.5, which Math.Round rounds to even, so alpha is 128. The hex pairs become
 /// red, green and blue, relying on Validate having checked the format.
 /// </summary>
 static Avalonia.Media.BoxShadow Shadow(ThemeShadowLayer layer)=>new()
 {
  OffsetX=layer.X,OffsetY=layer.Y,Blur=layer.Blur,Spread=layer.Spread,
  Color=Avalonia.Media.Color.FromArgb((byte)Math.Round(layer.Opacity*255),byte.Parse(layer.Colour.AsSpan(1,2),System.Globalization.NumberStyles.HexNumber,System.Globalization.CultureInfo.InvariantCulture),byte.Parse(layer.Colour.AsSpan(3,2),System.Globalization.NumberStyles.HexNumber,System.Globalization.CultureInfo.InvariantCulture),byte.Parse(layer.Colour.AsSpan(5,2),System.Globalization.NumberStyles.HexNumber,System.Globalization.CultureInfo.InvariantCulture))
 };
}
public sealed record ThemeDocument(int SchemaVersion,ThemeDefinition Theme);
