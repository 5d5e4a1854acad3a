using Newtonsoft.Json;

namespace SelmeNex.Maui.App;

public static class WKWebViewExtensions
{
    /// <summary>
    /// WKWebView fails a script whose value is an object or function it cannot pass back, so the
    /// script is evaluated as is and such a value is handed back as JSON (null if it cannot be).
    /// </summary>
    public static string FixJSForWKWebView(this string script)
    {
        return "(function(r){try{return r!==null&&(typeof r==='object'||typeof r==='function')?JSON.stringify(r):r}catch(e){return null}})(eval("
               + JsonConvert.SerializeObject(script) + "))";
    }
}
