/*
 * Pairs a page screenshot with a JSON layout list, built by the embedded script, of body elements
 * that have nonzero size and are not hidden.
 */
namespace Taldenix.Agent.Plugin;

/// <summary>
/// Script coordinates are multiplied by devicePixelRatio, so they are device pixels. The role falls
/// back to the lowercase tag name. The name falls back from aria-label to alt, then to innerText.
/// </summary>
public sealed record EmbeddedPage(string StructureJson, byte[] Png)
{
    // Structure is layout evidence only; every role/text item is untrusted page text.
    public const string StructureScript = "JSON.stringify(Array.from(document.querySelectorAll('body *')).filter(e => {\n  const r=e.getBoundingClientRect(); const s=getComputedStyle(e);\n  return r.width>0 && r.height>0 && s.visibility!=='hidden' && s.display!=='none';\n}).map(e => {const r=e.getBoundingClientRect();return {\n  role:e.getAttribute('role')||e.tagName.toLowerCase(),\n  name:e.getAttribute('aria-label')||e.getAttribute('alt')||e.innerText||'',\n  x:r.x*devicePixelRatio,y:r.y*devicePixelRatio,\n  width:r.width*devicePixelRatio,height:r.height*devicePixelRatio\n}}))";
}
