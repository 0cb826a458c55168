/*
 * Builds Chromium input messages: a left-button press or release at page coordinates, and the code
 * for a named key.
 */
namespace Taldenix.Agent.Plugins.Chromium;

static class ChromiumInput
{
    /// <summary>
    /// Coordinates are divided by scale, so x=300 at scale 1.5 becomes 200.
    /// </summary>
    internal static Taldenix.Chromium.Contracts.MouseBrowser Click(Guid browserId,double x,double y,double scale,bool up)
    {
        return new(
            browserId,
            up?"up":"down",
            x/scale,
            y/scale,
            "left",
            1,
            0);
    }

    /// <summary>
    /// Only these ten names are accepted, with DOM keyCode values; any other name throws
    /// ArgumentException.
    /// </summary>
    internal static int KeyCode(string key)
    {
        return key switch
        {
            "tab"=>9,
            "return"=>13,
            "pageup"=>33,
            "pagedown"=>34,
            "end"=>35,
            "home"=>36,
            "left"=>37,
            "up"=>38,
            "right"=>39,
            "down"=>40,
            _=>throw new ArgumentException("That key is not supported.",nameof(key))
        };
    }
}
