/*
 * Runs an isolated UI check of the camera workspace inside an invisible WebView2 form and reports
 * the outcome as one JSON object in a result file, with PNG screenshots beside it. When the form
 * is shown, it starts a watchdog, builds a WebView2 environment in a fresh temporary profile,
 * serves a generated probe page for one path and navigates to it. The page mounts the workspace,
 * checks the face worker and the grid layout, and posts a "grid" message. The host then takes a
 * screenshot, injects a script that fills the catalogue and opens setup, and waits for a "dialog"
 * message. Each ending writes the result file and closes the form: a final message, a caught
 * exception or the deadline.
 */
namespace HomeSecurityDesktop;

using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// Complete production camera component served from a MemoryStream response. Permission
// requests are denied, so this isolated window opens no camera device.
internal sealed class CameraWorkspaceTestWindow : Form {
    private readonly WebView2 view = new() { Dock = DockStyle.Fill };

    /// <summary>
    /// resultFile receives the JSON result, and the screenshots go to resultFile plus "-grid.png"
    /// and "-add.png", so all three files share one directory.
    /// </summary>
    internal CameraWorkspaceTestWindow(string resultFile) {
        Text = "HOME SECURITY — isolated camera workspace test";
        ClientSize = new Size(1500, 1050);
        ShowInTaskbar = false;
        // Zero opacity and no taskbar entry keep the form invisible while it still counts as
        // shown, so Shown fires and the page lays out at the 1500×1050 client size that the
        // overlap check measures.
        Opacity = 0;
        Controls.Add(view);
        // Watchdog of 40 000 ms covering startup, the in-page face-worker wait of up to 20 s and
        // the injected dialog step; when it fires it writes a timeout result and closes the form.
        System.Windows.Forms.Timer deadline = new() { Interval = 40000 };
        deadline.Tick += (_, _) => {
            deadline.Stop();
            File.WriteAllText(resultFile, """{"ok":false,"error":"timeout"}"""); Close();
        };
        // Disposes the timer on every close, including a close started from its own Tick handler.
        FormClosed += (_, _) => deadline.Dispose();
        Shown += async (_, _) => {
            // The deadline starts before any await, so a hang while creating the environment or
            // controller still ends in a timeout result.
            deadline.Start();
            try {
                // Ensures the result directory exists before any File.Create or WriteAllText call;
                // an exception here ends as startup-failed.
                Directory.CreateDirectory(Path.GetDirectoryName(resultFile)!);
                // A new Guid in "N" form (32 hex digits) gives each run its own user data folder,
                // so storage, cache and cookies from other runs cannot affect the page.
                string userData = Path.Combine(Path.GetTempPath(), "HomeSecurity-CameraUiTest-" + Guid.NewGuid().ToString("N"));
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, userData);
                await view.EnsureCoreWebView2Async(environment);
                CoreWebView2 web = view.CoreWebView2;
                // Attached before Navigate, so it is in place for the first request of the probe
                // page.
                new BundledPanel().Attach(web);
                web.PermissionRequested += (_, permission) => permission.State = CoreWebView2PermissionState.Deny;
                web.WebResourceRequested += (_, request) => {
                    // Answers only the probe path; every other request, such as panel.css, the
                    // module imports and the worker script, passes through this handler untouched.
                    if (new Uri(request.Request.Uri).AbsolutePath != "/kamera/__camera_workspace_probe.html") return;
                    // Serves the page from an in-memory UTF-8 buffer with status 200 and no-store.
                    // Its script seeds four sources into a Map-backed catalogue and passes fake
                    // media devices whose getUserMedia always throws. It waits two animation
                    // frames and requires the face worker to report mesh and accent guides and
                    // then 0 faces for a black 160×120 frame. It then reports ok only if no two
                    // grid cards overlap by more than 2 px on both axes, exactly four source tiles
                    // exist and the primary video element is the one passed in.
                    request.Response = web.Environment.CreateWebResourceResponse(
                        new MemoryStream(System.Text.Encoding.UTF8.GetBytes("""
<!doctype html><html lang="pl" class="desktopMode"><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
<link rel="stylesheet" href="panel.css?v=1">
<body class="desktopMode"><aside class="desktopSidebar"><div class="desktopBrand"><img src="assets/ds-logo.jpg" width="45" height="50" alt="DS"><span><b>HOME SECURITY</b><small>DESKTOP · TEST UI</small></span></div><nav class="desktopNav"><button class="active">▦ Pulpit</button><button>◉ Sterowanie</button><button>♧ Alarmy</button><button>▷ Nagrania</button><button>⚙ Ustawienia</button><button>⌁ Diagnostyka</button></nav></aside>
<main id="app" style="margin-left:var(--desktop-sidebar);padding:22px;max-width:none;width:auto"><p style="font:12px system-ui;color:#cfaf73">TEST RZECZYWISTEGO KOMPONENTU · ŻADNE ŹRÓDŁO NIE JEST POŁĄCZONE</p><h1 style="font:650 29px system-ui;color:#f5f6f9;margin:0 0 20px">Pulpit monitoringu</h1><section class="desktopOverview"><section class="desktopLiveScene" id="cameraRoot"></section><details class="desktopEventsDrawer"><summary>Zdarzenia · brak połączonych źródeł testowych</summary></details></section></main>
<script type="module">
try {
  const {createCameraCatalog}=await import('./core/camera-catalog.mjs?v=2');
  const {mountCameraWorkspace}=await import('./camera-workspace.mjs?v=2');
  const rows=new Map(),storage={getItem:k=>rows.get(k)||null,setItem:(k,v)=>rows.set(k,v)};
  const ownerId='00000000-0000-4000-8000-000000000001';
  const catalog=createCameraCatalog({storage,ownerId});
  for(let i=1;i<=4;i++)catalog.add({name:'Kamera '+String(i+1).padStart(2,'0'),location:'Źródło testowe · bez obrazu',kind:'mjpeg',url:'https://camera.invalid/test/'+i});
  const primary=document.createElement('article');primary.className='desktopCameraTile desktopCameraLive';
  primary.innerHTML='<div class="desktopTileMeta"><strong>Kamera główna</strong><span>Brak podłączonego źródła · test UI</span></div><div id="stage" class="stage"><video id="video" hidden></video><div class="cameraSourcePlaceholder"><span>▣</span><strong>Brak obrazu</strong><small>W tym teście nie uruchamiamy urządzeń</small></div></div>';
  const fixtureDevices={enumerateDevices:async()=>[{kind:'videoinput',deviceId:'fixture-primary',label:'Kamera główna (test)'},{kind:'videoinput',deviceId:'fixture-usb',label:'Dodatkowa kamera USB (test)'}],getUserMedia:async()=>{throw Error('Device access forbidden in UI test');}};
  const workspace=mountCameraWorkspace({root:document.getElementById('cameraRoot'),primaryTile:primary,primaryVideo:primary.querySelector('video'),ownerId,storage,native:true,mediaDevices:fixtureDevices});
  window.cameraWorkspaceProbe={workspace,primary};
  await new Promise(r=>requestAnimationFrame(()=>requestAnimationFrame(r)));
  const faceWorker = new Worker('./face-local/face-score-worker.js');
  try {
    await new Promise((resolve,reject)=>{
      const timeout=setTimeout(()=>reject(Error('Face worker timed out')),20000);
      const done=(error)=>{clearTimeout(timeout);error?reject(error):resolve();};
      faceWorker.onerror=()=>done(Error('Face worker failed'));
      faceWorker.onmessage=({data})=>{
        if(data.type==='ready'){
          if(!data.guides?.mesh?.length || !data.guides?.accents?.length){done(Error('Face mesh topology is missing'));return;}
          const canvas=new OffscreenCanvas(160,120);
          canvas.getContext('2d').fillRect(0,0,160,120);
          const frame=canvas.transferToImageBitmap();
          faceWorker.postMessage({type:'frame',time:performance.now(),needMesh:true,frame},[frame]);
        } else if(data.type==='score'){
          done(data.faces===0&&data.scores===null&&data.mesh===null?null:Error('Empty frame produced a face mesh'));
        } else {done(Error('Face worker could not use its bundled assets'));}
      };
      faceWorker.postMessage({type:'init'});
    });
  } finally { faceWorker.terminate(); }
  const cards=[...document.querySelectorAll('.cameraWorkspaceGrid>article')].map(n=>n.getBoundingClientRect());
  const overlaps=cards.some((a,i)=>cards.some((b,j)=>i!==j&&Math.min(a.right,b.right)-Math.max(a.left,b.left)>2&&Math.min(a.bottom,b.bottom)-Math.max(a.top,b.top)>2));
  window.chrome.webview.postMessage({phase:'grid',ok:!overlaps&&document.querySelectorAll('.cameraSourceTile').length===4&&document.querySelector('#video')===primary.querySelector('video')});
} catch {window.chrome.webview.postMessage({phase:'error',ok:false});}
</script></html>
""")), 200, "OK",
                        $"Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store");
                };
                // Drives the two-step exchange: a successful "grid" message triggers the dialog
                // step, and any other accepted message finishes the test.
                web.WebMessageReceived += async (_, message) => {
                    // Messages from any other page are ignored and leave the deadline to end the
                    // run.
                    if (new Uri(message.Source).AbsolutePath != "/kamera/__camera_workspace_probe.html") return;
                    try {
                        using JsonDocument document = JsonDocument.Parse(message.WebMessageAsJson);
                        // A missing "phase" or "ok" property, or one of the wrong JSON type,
                        // throws and ends as render-test-failed.
                        if (document.RootElement.GetProperty("phase").GetString() == "grid" &&
                            document.RootElement.GetProperty("ok").GetBoolean()) {
                            // The using block closes the PNG file before the script runs, so the
                            // grid screenshot is complete even if later steps fail.
                            using (FileStream image = File.Create(resultFile + "-grid.png"))
                                await web.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, image);
                            // Adds "Kamera 5" to "Kamera 50", which is 46 entries on top of the
                            // four seeded ones for 50 in total, re-renders and opens setup. After
                            // two frames it posts "dialog", and ok requires an open setup dialog,
                            // 50 source tiles and exactly 9 visible grid articles. The answer
                            // arrives as a later web message, not as this call's return value.
                            await web.ExecuteScriptAsync("""
(async()=>{const {workspace}=window.cameraWorkspaceProbe;
for(let i=5;i<=50;i++)workspace.catalog.add({name:'Kamera '+i,kind:'mjpeg',url:'https://camera.invalid/test/'+i});workspace.render();
await workspace.openSetup();
await new Promise(r=>requestAnimationFrame(()=>requestAnimationFrame(r)));
window.chrome.webview.postMessage({phase:'dialog',ok:document.querySelector('dialog.cameraSetupDialog').open&&document.querySelectorAll('.cameraSourceTile').length===50&&document.querySelectorAll('.cameraWorkspaceGrid>article:not([hidden])').length===9,cameras:workspace.catalog.list().length,primaryRetained:document.querySelector('#video')===window.cameraWorkspaceProbe.primary.querySelector('video')});})();
""");
                            // Returning here keeps the form open and the deadline running while
                            // the dialog message is awaited.
                            return;
                        }
                        // The dialog screenshot is taken whatever the message's ok value is.
                        if (document.RootElement.GetProperty("phase").GetString() == "dialog") {
                            using FileStream image = File.Create(resultFile + "-add.png");
                            await web.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, image);
                        }
                        // The posted JSON becomes the result unchanged, for example a dialog
                        // message with cameras 50 or a grid or error message with ok false.
                        // Stopping the deadline keeps its Tick from overwriting this result.
                        File.WriteAllText(resultFile, message.WebMessageAsJson); deadline.Stop(); Close();
                    } catch { File.WriteAllText(resultFile, """{"ok":false,"error":"render-test-failed"}"""); deadline.Stop(); Close(); }
                };
                // Neither handler checks the host; both match only the path
                // /kamera/__camera_workspace_probe.html.
                web.Navigate("https://homesecurity.example/kamera/__camera_workspace_probe.html");
            } catch { File.WriteAllText(resultFile, """{"ok":false,"error":"startup-failed"}"""); deadline.Stop(); Close(); }
        };
    }
}
