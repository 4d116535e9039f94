using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Diagnostics;
using System.Threading.Tasks;

namespace BrabeVik;

/// <summary>
/// A tiny local web page with an OpenFreeMap map to pick the site area on. The page posts each box
/// to a local listener, which hands it to the caller as west/south/east/north.
/// </summary>
public sealed class ZAreaPickerServer : IDisposable
{
    /// <summary>
    /// Null until Start finds a free port, and set back to null by Dispose.
    /// </summary>
    private HttpListener _listener;
    /// <summary>
    /// Generated by Start as 32 hex digits; Handle compares every request's t value against it, and
    /// the page gets it through the __TOKEN__ replacement.
    /// </summary>
    private string _token = "";
    private int _port;
    /// <summary>
    /// Overwritten on every Start call, so boxes always go to the most recent caller's callback.
    /// </summary>
    private Action<double, double, double, double> _onBox;

    // The picker page: OpenFreeMap Liberty basemap drawn with MapLibre GL JS, with a drag-a-rectangle
    // tool. Each finished box is sent back through the local listener as west/south/east/north.
    private const string Page = @"<!doctype html><html><head><meta charset=""utf-8""><title>BrabeVik - pick the site area</title>
<meta name=""viewport"" content=""width=device-width,initial-scale=1"">
<link rel=""stylesheet"" href=""https://unpkg.com/maplibre-gl@4.7.1/dist/maplibre-gl.css"">
<style>
html,body{margin:0;height:100%;font:14px system-ui,sans-serif}
#map{position:absolute;inset:0}
#bar{position:absolute;top:10px;left:10px;z-index:2;background:#fff;color:#1c1c1f;padding:10px 12px;border:1px solid #bbb;max-width:340px;box-shadow:0 1px 6px #0003}
#bar b{font-size:15px}
button{font:inherit;padding:5px 12px;border:1px solid #333;background:#fff;cursor:pointer;margin-top:8px}
button.on{background:#8e1b1b;color:#fff;border-color:#8e1b1b}
#info{margin-top:8px;color:#444;line-height:1.4;font-variant-numeric:tabular-nums}
#ok{color:#17803d}#bad{color:#b3261e}
#done{position:absolute;left:50%;bottom:36px;transform:translateX(-50%);z-index:3;background:#17803d;color:#fff;padding:12px 20px;font-size:15px;line-height:1.4;box-shadow:0 2px 10px #0005;display:none;text-align:center}
#done b{font-size:17px}
#sr{display:flex;gap:6px;margin-top:8px}#q{flex:1;font:inherit;padding:4px 6px;border:1px solid #888;min-width:0}
#res{margin-top:6px;max-height:200px;overflow:auto}#res div{padding:4px 2px;border-top:1px solid #ddd;cursor:pointer}#res div:hover{background:#f2e6e6}#res .attr{cursor:default;color:#777;font-size:11px}#res .attr:hover{background:none}
</style></head><body>
<div id=""map""></div>
<div id=""done""></div>
<div id=""bar""><b>Pick the site area</b>
<div id=""help"">Zoom to your site, click <b>Draw box</b> and drag a rectangle. Then drag its corners or edges to adjust, or drag inside to move it. Every change is sent to BrabeVik.</div>
<div id=""sr""><input id=""q"" placeholder=""Search an address or place"" autocomplete=""off""><button id=""go"" style=""margin-top:0"">Search</button></div><div id=""res""></div>
<button id=""draw"">Draw box</button>
<div id=""info""></div></div>
<script src=""https://unpkg.com/maplibre-gl@4.7.1/dist/maplibre-gl.js""></script>
<script>
var T=""__TOKEN__"",q=new URLSearchParams(location.search);
var lat=parseFloat(q.get(""lat"")),lon=parseFloat(q.get(""lon"")),zoom=parseFloat(q.get(""zoom""));
var hasStart=!isNaN(lat)&&!isNaN(lon);
var map=new maplibregl.Map({container:""map"",style:""https://tiles.openfreemap.org/styles/liberty"",
  center:hasStart?[lon,lat]:[-98,39],zoom:hasStart?(isNaN(zoom)?15:zoom):3.2,attributionControl:true});
map.addControl(new maplibregl.NavigationControl(),""top-right"");
map.addControl(new maplibregl.ScaleControl({unit:""imperial""}),""bottom-left"");
var empty={type:""FeatureCollection"",features:[]};
var box=null,drawing=false,start=null,drag=null;
var btn=document.getElementById(""draw""),info=document.getElementById(""info""),doneEl=document.getElementById(""done"");
function polyFc(b){return {type:""FeatureCollection"",features:[{type:""Feature"",geometry:{type:""Polygon"",coordinates:[[[b.w,b.s],[b.e,b.s],[b.e,b.n],[b.w,b.n],[b.w,b.s]]]}}]};}
function handleFc(b){var mx=(b.w+b.e)/2,my=(b.s+b.n)/2;
  var p=[[b.w,b.n],[mx,b.n],[b.e,b.n],[b.e,my],[b.e,b.s],[mx,b.s],[b.w,b.s],[b.w,my]];
  return {type:""FeatureCollection"",features:p.map(function(c){return {type:""Feature"",geometry:{type:""Point"",coordinates:c}};})};}
function render(){
  if(!map.getSource(""box""))return;
  map.getSource(""box"").setData(box?polyFc(box):empty);
  map.getSource(""handles"").setData(box?handleFc(box):empty);
}
map.on(""load"",function(){
  map.addSource(""box"",{type:""geojson"",data:empty});
  map.addSource(""handles"",{type:""geojson"",data:empty});
  map.addLayer({id:""boxfill"",type:""fill"",source:""box"",paint:{""fill-color"":""#8e1b1b"",""fill-opacity"":0.15}});
  map.addLayer({id:""boxline"",type:""line"",source:""box"",paint:{""line-color"":""#8e1b1b"",""line-width"":2.5}});
  map.addLayer({id:""handles"",type:""circle"",source:""handles"",paint:{""circle-radius"":5,""circle-color"":""#ffffff"",""circle-stroke-color"":""#8e1b1b"",""circle-stroke-width"":2}});
});
function setDrawing(on){drawing=on;if(on)doneEl.style.display=""none"";btn.className=on?""on"":"""";btn.textContent=on?""Drag on the map..."":""Draw box"";
  map.getCanvas().style.cursor=on?""crosshair"":"""";if(on)map.dragPan.disable();else map.dragPan.enable();}
btn.onclick=function(){setDrawing(!drawing);};
function fix(b){return {w:Math.min(b.w,b.e),e:Math.max(b.w,b.e),s:Math.min(b.s,b.n),n:Math.max(b.s,b.n)};}
function norm(a,b){return {w:Math.min(a.w,b.w),e:Math.max(a.e,b.e),s:Math.min(a.s,b.s),n:Math.max(a.n,b.n)};}
function send(b){
  var R=6371000*3.28084,r=Math.PI/180;
  var wFt=Math.round(R*r*(b.e-b.w)*Math.cos((b.s+b.n)/2*r)),hFt=Math.round(R*r*(b.n-b.s));
  fetch(""/bbox?t=""+T+""&w=""+b.w+""&s=""+b.s+""&e=""+b.e+""&n=""+b.n).then(function(res){
    info.innerHTML=res.ok?'<span id=""ok"">Sent to BrabeVik.</span> ~'+wFt.toLocaleString()+' ft x '+hFt.toLocaleString()+' ft':'<span id=""bad"">BrabeVik did not accept this box. Draw a larger one.</span>';
    if(res.ok){doneEl.innerHTML='<b>&#10003; Area set</b><br>~'+wFt.toLocaleString()+' ft x '+hFt.toLocaleString()+' ft. Switch back to Rhino to continue.';doneEl.style.display=""block"";}
  }).catch(function(){info.innerHTML='<span id=""bad"">Cannot reach BrabeVik. Is the Site Context dialog still open?</span>';});
}
// Which part of the box is under the pointer: a corner, an edge, the inside (move), or nothing.
function hit(pt){
  if(!box)return null;
  var a=map.project([box.w,box.n]),c=map.project([box.e,box.s]);
  var x0=Math.min(a.x,c.x),x1=Math.max(a.x,c.x),y0=Math.min(a.y,c.y),y1=Math.max(a.y,c.y),t=9;
  var nearL=Math.abs(pt.x-x0)<=t,nearR=Math.abs(pt.x-x1)<=t,nearT=Math.abs(pt.y-y0)<=t,nearB=Math.abs(pt.y-y1)<=t;
  var inX=pt.x>x0-t&&pt.x<x1+t,inY=pt.y>y0-t&&pt.y<y1+t;
  if(!inX||!inY)return null;
  var v=nearT?""n"":nearB?""s"":"""",h=nearL?""w"":nearR?""e"":"""";
  if(v||h)return v+h;
  return (pt.x>x0&&pt.x<x1&&pt.y>y0&&pt.y<y1)?""move"":null;
}
var CUR={nw:""nwse-resize"",se:""nwse-resize"",ne:""nesw-resize"",sw:""nesw-resize"",n:""ns-resize"",s:""ns-resize"",e:""ew-resize"",w:""ew-resize"",move:""move""};
map.on(""mousedown"",function(e){
  if(drawing){start=e.lngLat;return;}
  var h=hit(e.point);
  if(!h)return;
  e.preventDefault();
  drag={h:h,from:e.lngLat,orig:{w:box.w,e:box.e,s:box.s,n:box.n}};
  doneEl.style.display=""none"";
});
map.on(""mousemove"",function(e){
  if(drawing&&start){box=norm({w:start.lng,e:start.lng,s:start.lat,n:start.lat},{w:e.lngLat.lng,e:e.lngLat.lng,s:e.lngLat.lat,n:e.lngLat.lat});render();return;}
  if(drag){
    var dx=e.lngLat.lng-drag.from.lng,dy=e.lngLat.lat-drag.from.lat,o=drag.orig,b={w:o.w,e:o.e,s:o.s,n:o.n};
    if(drag.h===""move""){b.w+=dx;b.e+=dx;b.s+=dy;b.n+=dy;}
    else{if(drag.h.indexOf(""n"")>=0)b.n=o.n+dy;if(drag.h.indexOf(""s"")>=0)b.s=o.s+dy;if(drag.h.indexOf(""e"")>=0)b.e=o.e+dx;if(drag.h.indexOf(""w"")>=0)b.w=o.w+dx;}
    box=fix(b);render();return;
  }
  if(!drawing){var h=hit(e.point);map.getCanvas().style.cursor=h?CUR[h]:"""";}
});
map.on(""mouseup"",function(e){
  if(drawing&&start){
    start=null;setDrawing(false);
    if(box&&box.e-box.w>0&&box.n-box.s>0)send(box);else{box=null;render();}
    return;
  }
  if(drag){drag=null;send(box);}
});

var qEl=document.getElementById(""q""),resEl=document.getElementById(""res"");
function search(){
  var t=qEl.value.trim();if(!t)return;
  resEl.textContent=""Searching..."";
  fetch(""/search?t=""+T+""&q=""+encodeURIComponent(t)).then(function(r){return r.json();}).then(function(list){
    resEl.innerHTML="""";
    if(!list.length){resEl.textContent=""Nothing found."";return;}
    list.forEach(function(it){
      var d=document.createElement(""div"");d.textContent=it.display_name;
      d.onclick=function(){
        var b=it.boundingbox;
        if(b){map.fitBounds([[parseFloat(b[2]),parseFloat(b[0])],[parseFloat(b[3]),parseFloat(b[1])]],{maxZoom:17,padding:40});}
        else{map.flyTo({center:[parseFloat(it.lon),parseFloat(it.lat)],zoom:16});}
        resEl.innerHTML="""";
      };
      resEl.appendChild(d);
    });
    var a=document.createElement(""div"");a.className=""attr"";a.textContent=""Search by Nominatim. Data (c) OpenStreetMap contributors."";resEl.appendChild(a);
  }).catch(function(){resEl.textContent=""Search is not available right now."";});
}
document.getElementById(""go"").onclick=search;
qEl.addEventListener(""keydown"",function(e){if(e.key===""Enter"")search();});
</script></body></html>";

    /// <summary>
    /// False before Start succeeds and after Dispose.
    /// </summary>
    public bool Running => _listener?.IsListening ?? false;

    /// <summary>Open the picker and return the URL to send the browser to. Safe to call again while it is open.</summary>
    public string Start(
        Action<double, double, double, double> onBox,
        double startLat,
        double startLon)
    {
        // Replaced even when the listener is already open, so a second Start only swaps the
        // callback and rebuilds the URL.
        _onBox = onBox;
        // Token and port are chosen only here, so repeated calls return URLs with the same port
        // and token.
        if (_listener == null)
        {
            _token = Guid.NewGuid().ToString("N");
            var rng = new Random();
            // Up to 30 random ports are tried; the loop stops at the first one that opens.
            for (var attempt = 0; attempt < 30 && _listener == null; attempt++)
            {
                // Next excludes its upper bound, so ports fall in 49152 to 64999, the dynamic
                // range.
                var port = rng.Next(49152, 65000);
                var candidate = new HttpListener();
                candidate.Prefixes.Add($"http://127.0.0.1:{port}/");
                try
                {
                    candidate.Start();
                    _listener = candidate;
                    _port = port;
                }
                catch
                {
                    // A listener that failed to start is closed before the next try; errors from
                    // closing it are ignored.
                    try { candidate.Close(); } catch { }
                }
            }
            // All 30 attempts failed.
            if (_listener == null) throw new InvalidOperationException("Could not start the local map page (no free port).");
            // The accept loop runs in the background and is not awaited; it stops on its own once
            // the listener is closed.
            _ = Task.Run(LoopAsync);
        }
        var url = $"http://127.0.0.1:{_port}/?t={_token}";
        // A NaN latitude or longitude leaves out the start parameters, and the page then opens on
        // its wide default view.
        if (!double.IsNaN(startLat) && !double.IsNaN(startLon))
            url += string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "&lat={0:F5}&lon={1:F5}&zoom=15", startLat, startLon);
        return url;
    }

    private async Task LoopAsync()
    {
        // Dispose nulls or closes the listener, which ends this loop.
        while (_listener != null && _listener.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once the listener is closed; that exception is the normal way
            // out of the loop.
            try { ctx = await _listener.GetContextAsync().ConfigureAwait(false); }
            catch { break; }
            // Each request runs on its own task so a slow search does not stop the next request
            // from being accepted.
            _ = Task.Run(() =>
            {
                try { Handle(ctx); }
                catch
                {
                    // On any failure the connection is aborted instead of left open; an abort that
                    // fails is ignored.
                    try { ctx.Response.Abort(); } catch { }
                }
            });
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var resp = ctx.Response;
        // The token check covers every path, the page included, which is why the page adds t to
        // each of its fetches.
        if (req.QueryString["t"] != _token)
        {
            resp.StatusCode = 404;
            resp.Close();
            return;
        }
        // A null Url is treated as the page root.
        var path = req.Url?.AbsolutePath ?? "/";
        if (path == "/")
        {
            // The token is written into the page script here, so the page needs no other way to
            // learn it.
            var body = Encoding.UTF8.GetBytes(Page.Replace("__TOKEN__", _token));
            resp.ContentType = "text/html; charset=utf-8";
            resp.ContentLength64 = body.Length;
            resp.OutputStream.Write(body, 0, body.Length);
            resp.Close();
            return;
        }
        if (path == "/bbox")
        {
            // Single & makes all four TryNum calls run and assign their out values; && then calls
            // ZBboxParser.Valid only when all four parsed.
            var ok = TryNum(req.QueryString["w"], out var w) & TryNum(req.QueryString["s"], out var s) &
                     TryNum(req.QueryString["e"], out var e) & TryNum(req.QueryString["n"], out var n) &&
                     ZBboxParser.Valid((w, s, e, n));
            // This runs on a thread-pool task, not on the thread that called Start.
            if (ok) _onBox?.Invoke(w, s, e, n);
            // A 204 makes the page show the size and "Area set"; a 400 makes it ask for a larger
            // box.
            resp.StatusCode = ok ? 204 : 400;
            resp.Close();
            return;
        }
        if (path == "/search")
        {
            // A missing q becomes empty and is rejected with the over-long case below.
            var q = (req.QueryString["q"] ?? "").Trim();
            if (q.Length == 0 || q.Length > 200) { resp.StatusCode = 400; resp.Close(); return; }
            // Returns Nominatim's JSON as it arrives, or "[]" on failure; the page reads
            // display_name, boundingbox, lat and lon from each entry.
            var json = Search(q);
            var body = Encoding.UTF8.GetBytes(json);
            resp.ContentType = "application/json; charset=utf-8";
            resp.ContentLength64 = body.Length;
            resp.OutputStream.Write(body, 0, body.Length);
            resp.Close();
            return;
        }
        // Any other path is answered 404.
        resp.StatusCode = 404;
        resp.Close();
    }

    /// <summary>
    /// One static client is shared by all instances and all searches.
    /// </summary>
    private static readonly System.Net.Http.HttpClient SearchHttp = MakeSearchHttp();
    /// <summary>
    /// Keyed by the lower-cased query, so "Main St" and "main st" share one entry.
    /// </summary>
    private static readonly Dictionary<string, string> SearchCache = new();
    /// <summary>
    /// Guards both the cache and the pacing timestamp; searches from concurrent requests run one at
    /// a time.
    /// </summary>
    private static readonly object SearchGate = new();
    /// <summary>
    /// MinValue makes the first search skip the wait.
    /// </summary>
    private static DateTime _lastSearchUtc = DateTime.MinValue;

    private static System.Net.Http.HttpClient MakeSearchHttp()
    {
        // A request that takes longer than 15 seconds fails and ends in the "[]" fallback below.
        var h = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // OSM's usage policy needs a real identifying User-Agent.
        h.DefaultRequestHeaders.UserAgent.ParseAdd("BrabeVik-zSiteContext/0.1 (+https://tools.example/)");
        return h;
    }

    /// <summary>OpenStreetMap Nominatim, which the usage policy limits to about one request a second with a proper User-Agent. Result sets are cached, and requests are paced, so typing a name does not hammer it.</summary>
    private static string Search(string q)
    {
        lock (SearchGate)
        {
            // A cache hit returns at once, with no network call and no pacing delay.
            if (SearchCache.TryGetValue(q.ToLowerInvariant(), out var cached)) return cached;
            // Time left in the one-second window, for example 0.3 s since the last request gives a
            // 0.7 s wait.
            var wait = TimeSpan.FromSeconds(1) - (DateTime.UtcNow - _lastSearchUtc);
            // Sleeping while holding the lock makes queued searches go out at least a second
            // apart.
            if (wait > TimeSpan.Zero) System.Threading.Thread.Sleep(wait);
            // Stamped before the request, so a request that fails still counts toward the pacing.
            _lastSearchUtc = DateTime.UtcNow;
            try
            {
                // At most five results in jsonv2 form; the query is escaped before it is appended.
                var url = ZSiteServices.Url("https://nominatim.openstreetmap.org/search?format=jsonv2&limit=5&q=") +
                          Uri.EscapeDataString(q);
                // Blocks this task until the response arrives, which keeps the lock held for the
                // whole round trip.
                var json = SearchHttp.GetStringAsync(url).GetAwaiter().GetResult();
                // Past 50 entries the whole cache is emptied, not just old entries, so it holds at
                // most 51 before the next reset.
                if (SearchCache.Count > 50) SearchCache.Clear();
                SearchCache[q.ToLowerInvariant()] = json;
                return json;
            }
            catch
            {
                // Failures are not cached, so the same query reaches the network again next time;
                // the page shows "Nothing found." for the empty list.
                return "[]";
            }
        }
    }

    /// <summary>
    /// Invariant culture matches the '.' decimals the page's JavaScript sends; a missing parameter
    /// arrives as null and fails to parse.
    /// </summary>
    private static bool TryNum(string text, out double v) =>
        double.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out v);

    /// <summary>
    /// After this, Running is false and a new Start creates a new listener with a new port and
    /// token.
    /// </summary>
    public void Dispose()
    {
        // Closing makes the pending GetContextAsync throw, which ends LoopAsync; errors from Close
        // are ignored.
        try { _listener?.Close(); } catch { }
        _listener = null;
    }
}
