/*
 * Converts a Postman Collection v2.1 JSON export into a TestPackage of request-only test cases,
 * plus warnings for whatever could not be translated. Parse checks size and schema, then walks the
 * item tree through the local Visit function, which carries the folder path (used as the case
 * title), the inherited auth element and the nesting depth. Collection and folder variables share
 * one dictionary. Visit snapshots it on entry and restores it on exit, so a folder's values reach
 * only its descendants. Substitute resolves {{name}} placeholders against that dictionary.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using E2ETester.Core;

namespace E2ETester.Application;

/// <summary>Translates deterministic Postman requests without executing collection scripts.</summary>
public static class PostmanImport
{
    public static CollectionImport Parse(string text, string fallbackBaseUrl)
    {
        if (text.Length>5_000_000) throw new InvalidDataException("Collection exceeds 5 MB.");
        using var document=JsonDocument.Parse(text);
        var root=document.RootElement; var info=root.GetProperty("info");
        if (!String(info,"schema").Contains("/v2.1.0/",StringComparison.Ordinal))
            throw new InvalidDataException("Export a Postman Collection v2.1 JSON file.");
        var warnings=new List<string>(); var cases=new List<TestCase>();
        var variables=new Dictionary<string,string>(StringComparer.Ordinal);
        // The root is visited like a folder with an empty path. default(JsonElement) has ValueKind
        // Undefined, so no auth applies until a collection, folder or request supplies one.
        Visit(root,"",default,0);
        var package=new TestPackage{Title=String(info,"name"),BaseUrl=fallbackBaseUrl,Cases=cases,
            Description="Imported Postman collection. No scripts executed. No automatic PASS assertions added."};
        PackageJson.Validate(package);
        // The same warning can be raised once per request, for example for a repeated unresolved
        // variable, so Distinct keeps a single copy.
        return new CollectionImport(package,warnings.Distinct().ToList());

        // Only placeholders without inner braces match, and resolution is one level deep. With
        // host=api.test, "{{host}}/x" becomes "api.test/x". If host is "{{base}}", the result is
        // "REPLACE_host/x" plus a warning.
        string Substitute(string value)=>Regex.Replace(value,@"\{\{([^{}]+)\}\}",m=>
        {
            if (variables.TryGetValue(m.Groups[1].Value,out var resolved) && !resolved.Contains("{{",StringComparison.Ordinal)) return resolved;
            warnings.Add($"Provide a value for variable {m.Groups[1].Value}.");
            return "REPLACE_"+m.Groups[1].Value;
        });
        void Visit(JsonElement group,string prefix,JsonElement auth,int depth)
        {
            if (depth>32) throw new InvalidDataException("Collection nesting exceeds 32 folders.");
            // Snapshot of the inherited variables, restored at the end so values defined in this
            // folder do not leak to its siblings.
            var scope=new Dictionary<string,string>(variables,StringComparer.Ordinal);
            if (group.TryGetProperty("variable",out var values)) foreach (var v in values.EnumerateArray()) variables[String(v,"key")]=String(v,"value");
            if (group.TryGetProperty("auth",out var groupAuth)) auth=groupAuth;
            if (group.TryGetProperty("event",out var events) && events.GetArrayLength()>0) warnings.Add(prefix+": scripts are not executed or translated. Recreate their setup and assertions.");
            // Each child gets the path "Parent / Child" and the auth in effect here, so a folder's
            // auth is inherited unless a deeper folder or the request overrides it.
            if (group.TryGetProperty("item",out var items)) foreach (var item in items.EnumerateArray()) Visit(item,prefix.Length==0?String(item,"name"):prefix+" / "+String(item,"name"),auth,depth+1);
            if (group.TryGetProperty("request",out var request))
            {
                if (cases.Count>=1000) throw new InvalidDataException("Collection exceeds 1,000 requests.");
                var definition=new RequestDefinition();
                // A request given as a bare string supplies only a URL. Method, headers, body and
                // request-level auth are not read.
                if (request.ValueKind==JsonValueKind.String) definition.Url=Substitute(request.GetString()!);
                else
                {
                    definition.Method=String(request,"method");
                    var url=request.GetProperty("url"); definition.Url=Substitute(url.ValueKind==JsonValueKind.String?url.GetString()!:String(url,"raw"));
                    if (request.TryGetProperty("auth",out var requestAuth)) auth=requestAuth;
                    if (request.TryGetProperty("header",out var headers)) foreach (var h in headers.EnumerateArray())
                        definition.Headers.Add(new Field{Name=String(h,"key"),Value=Substitute(String(h,"value")),Enabled=!Disabled(h)});
                    if (url.ValueKind==JsonValueKind.Object)
                    {
                        // Each path variable replaces its ":key" text with the escaped value. For
                        // example, /users/:id with id "a b" becomes /users/a%20b.
                        if (url.TryGetProperty("variable",out var pathVariables)) foreach (var v in pathVariables.EnumerateArray())
                            definition.Url=definition.Url.Replace(":"+String(v,"key"),Uri.EscapeDataString(Substitute(String(v,"value"))),StringComparison.Ordinal);
                        // When a query array exists, the raw query string is dropped and rebuilt
                        // from the array, so disabled parameters survive as disabled fields.
                        if (url.TryGetProperty("query",out var query)) { definition.Url=definition.Url.Split('?')[0]; foreach (var q in query.EnumerateArray()) definition.Query.Add(new Field{Name=Substitute(String(q,"key")),Value=Substitute(String(q,"value")),Enabled=!Disabled(q)}); }
                    }
                    if (request.TryGetProperty("body",out var body) && !Disabled(body))
                    {
                        var mode=String(body,"mode"); definition.SendBody=true;
                        if (mode=="raw") {
                            definition.Body=Substitute(String(body,"raw"));
                            var language=body.TryGetProperty("options",out var options)&&options.TryGetProperty("raw",out var raw)&&String(raw,"language")=="json";
                            // An enabled Content-Type header wins. Otherwise a raw body tagged
                            // with language json gets application/json, and any other raw body
                            // gets text/plain.
                            definition.ContentType=definition.Headers.FirstOrDefault(h=>h.Enabled&&h.Name.Equals("Content-Type",StringComparison.OrdinalIgnoreCase))?.Value??(language?"application/json":"text/plain");
                        } else if (mode=="urlencoded"){definition.BodyKind=RequestBodyKind.FormUrlEncoded;foreach(var v in body.GetProperty(mode).EnumerateArray())definition.Parts.Add(new BodyPart{Name=String(v,"key"),Value=Substitute(String(v,"value")),Enabled=!Disabled(v)});} 
                        else if (mode=="formdata"){definition.BodyKind=RequestBodyKind.Multipart;foreach(var v in body.GetProperty(mode).EnumerateArray()){if(String(v,"type")=="file"){warnings.Add($"{prefix}: attach multipart file '{String(v,"key")}' manually.");continue;}definition.Parts.Add(new BodyPart{Name=String(v,"key"),Value=Substitute(String(v,"value")),Enabled=!Disabled(v)});}} 
                        else {definition.SendBody=false;warnings.Add($"{prefix}: unsupported body mode '{mode}'; configure the body before sending.");}
                    }
                }
                if (auth.ValueKind==JsonValueKind.Object) {
                    var type=String(auth,"type");
                    // noauth is an explicit opt-out that also cancels inherited auth.
                    if (type!="noauth") {
                        // Each type reads its settings from the array under the property of the
                        // same name. Bearer uses the token entry, giving "Bearer " with an empty
                        // value if it is absent. apikey adds a query field when "in" is query and
                        // a header otherwise. basic encodes username:password, so u and p give
                        // "Basic dTpw". Duplicate keys make ToDictionary throw.
                        if (type=="bearer"){var token=auth.GetProperty(type).EnumerateArray().FirstOrDefault(v=>String(v,"key")=="token"); definition.Headers.Add(new Field{Name="Authorization",Value="Bearer "+Substitute(String(token,"value"))});}
                        else if (type=="apikey"){var settings=auth.GetProperty(type).EnumerateArray().ToDictionary(v=>String(v,"key"),v=>Substitute(String(v,"value"))); (settings.GetValueOrDefault("in")=="query"?definition.Query:definition.Headers).Add(new Field{Name=settings.GetValueOrDefault("key","REPLACE_API_KEY_HEADER")!,Value=settings.GetValueOrDefault("value","")!});}
                        else if (type=="basic"){var settings=auth.GetProperty(type).EnumerateArray().ToDictionary(v=>String(v,"key"),v=>Substitute(String(v,"value")));definition.Headers.Add(new Field{Name="Authorization",Value="Basic "+Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(settings.GetValueOrDefault("username","")+":"+settings.GetValueOrDefault("password","")))});}
                        else warnings.Add($"{prefix}: configure inherited/request authentication '{type}' manually.");
                    }
                }
                // Ids number requests in visit order from 1: postman-1, postman-2, and so on.
                cases.Add(new TestCase{Id="postman-"+(cases.Count+1),Title=prefix,Request=definition,
                    Instructions="Imported from Postman. Review import warnings, authentication and values. Add assertions: Postman scripts are not translated.",
                    Assertions=new()});
            }
            // The variable is reassigned, not cleared, because Substitute captures it and so sees
            // the restored dictionary.
            variables=scope;
        }
    }
    private static bool Disabled(JsonElement value)=>value.TryGetProperty("disabled",out var disabled)&&disabled.ValueKind==JsonValueKind.True;
    /// <summary>
    /// Returns "" for a missing key or a non-object element. Non-string values come back as their
    /// JSON text, so a number 5 gives "5".
    /// </summary>
    private static string String(JsonElement value,string key)=>value.ValueKind==JsonValueKind.Object&&value.TryGetProperty(key,out var result)?result.ValueKind==JsonValueKind.String?result.GetString()!:result.ToString():"";
}
