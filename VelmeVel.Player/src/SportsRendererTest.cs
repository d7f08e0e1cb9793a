/*
 * Runs an offscreen WebView2 check of the sports overlay and reports the outcome as a JSON file
 * and an exit code. One editable JSON plan is loaded, its times are shifted to the current moment,
 * and every window is given a fresh copy of it through Element. The steps run in order: three
 * windows start, their clocks are checked against elapsed time, and the score is edited and
 * re-sent. Then one window is swapped for a new one while the clock is marked untrusted. The
 * finally block always releases power protection, shuts the windows and closes the hidden host
 * form, which ends Application.Run.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;

namespace VelmeVel.Player;
public static class SportsRendererTest {
  public static int Run() {
    // exit stays 1 unless every step before the success file is written completes.
    Application.SetHighDpiMode(HighDpiMode.PerMonitorV2); Application.EnableVisualStyles(); int exit = 1;
    // A 1×1, fully transparent form far off-screen only provides the message loop; the whole test
    // runs in its Shown handler.
    using var runner = new Form { ShowInTaskbar=false, Opacity=0, Width=1,Height=1, StartPosition=FormStartPosition.Manual, Location=new(-20_000,-20_000) };
    runner.Shown += async (_,_) => {
      var windows=new List<PlayerWindow>(); using var power=new PowerProtection(null);
      CoreWebView2Environment env=null!; JsonNode raw=null!;
      try {
        // A separate profile folder keeps the test's browser data apart from other profiles.
        env=await CoreWebView2Environment.CreateAsync(null,Path.Combine(AppContext.BaseDirectory,"sports-test-profile"));
        raw=JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory,"sports-test-plan.json")))!;
        // Validity is moved to run from one minute ago until one hour ahead, so the plan counts as
        // current whatever dates the file holds.
        var now=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); raw["validFrom"]=now-60000; raw["validUntil"]=now+3600000;
        // The clock resumed 120000 ms ago, so a correct overlay shows about 2:00 right after
        // loading.
        var match=raw["content"]![0]!["match"]!; match["serverTime"]=now; match["savedWallAt"]=now; match["clock"]!["resumeAt"]=now-120000; match["clockTrusted"]=true;
        for(int i=0;i<3;i++)windows.Add(await Create(i));
        power.Update(true,true);
        foreach(var w in windows){
          var deadline=DateTime.UtcNow.AddSeconds(25);
          // ExecuteScriptAsync returns JSON, so a true result arrives as the text "true". Polling
          // runs every 200 ms for up to 25 s per window, and on timeout the page text is added to
          // the exception.
          while(await w.View.CoreWebView2.ExecuteScriptAsync("!!document.querySelector('.sports-overlay .sports-time')")!="true"){if(DateTime.UtcNow>=deadline){var diag=await w.View.CoreWebView2.ExecuteScriptAsync("document.body.innerText");throw new Exception("Renderer did not become ready: "+diag);}await Task.Delay(200);}
        }
        foreach(var w in windows){
          var text=await w.View.CoreWebView2.ExecuteScriptAsync("document.querySelector('.sports-overlay .sports-time')?.textContent||''");
          // The script result is a JSON string literal and has to be deserialized before it is
          // split on the colon.
          var parts=(JsonSerializer.Deserialize<string>(text)??"").Split(':');
          if(parts.Length==2&&int.TryParse(parts[0],out var m)&&int.TryParse(parts[1],out var s)){
            // Example: the overlay shows "2:05" 4 s after now. The rendered value is 125, the
            // computed value is (4000+120000)/1000=124, and the difference of 1 passes the 2 s
            // tolerance.
            long expected=m*60L+s,current=(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()-now+120000)/1000;
            if(Math.Abs(expected-current)<=2)continue;
          }
          throw new Exception("Shared match clock did not render accurately: "+text);
        }
        // Edits go into the shared raw tree, so the next Element call carries score 1 and revision
        // 3.
        match["score"]!["home"]=1;match["revision"]=3;match["serverTime"]=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();match["savedWallAt"]=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach(var w in windows)w.Send(new{type="plan",plan=Element(),media=new Dictionary<string,string>(),offset=0});
        await Task.Delay(1000);
        foreach(var w in windows){ var html=await w.View.CoreWebView2.ExecuteScriptAsync("document.querySelector('.sports-overlay .sports-teams strong')?.textContent||''");if(!html.Contains("1 – 0"))throw new Exception("Score did not update: "+html);}
        // clockTrusted is cleared before Create(3), so only the replacement starts from an
        // untrusted plan. After RemoveAt the list is windows 0, 2 and 3, and windows[^1] is the
        // new one.
        windows[1].Shutdown();windows.RemoveAt(1);match["clockTrusted"]=false;windows.Add(await Create(3));
        var warningDeadline=DateTime.UtcNow.AddSeconds(25);
        while(!(await windows[^1].View.CoreWebView2.ExecuteScriptAsync("document.querySelector('.sports-clock-warning')?.textContent||''")).Contains("verification")){if(DateTime.UtcNow>=warningDeadline)throw new Exception("Offline restart did not flag clock uncertainty");await Task.Delay(200);}
        if(!power.Active)throw new Exception("Power protection was lost during renderer replacement");
        // Only the first window is captured as a PNG next to the executable.
        using(var file=File.Create(Path.Combine(AppContext.BaseDirectory,"sports-renderer-test.png")))await windows[0].View.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,file);
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory,"sports-renderer-result.json"),Json.Write(new{success=true,windows=3,checks=new[]{"shared clock projection","score update","renderer replacement","offline uncertainty","power retained"},browser=env.BrowserVersionString,scope="Offscreen WebView2 test. Not physical monitor, real network-outage, reboot or inactivity acceptance."}));
        exit=0;
      }catch(Exception e){File.WriteAllText(Path.Combine(AppContext.BaseDirectory,"sports-renderer-result.json"),Json.Write(new{success=false,error=e.ToString()}));}
      finally{power.Update(true,false);foreach(var w in windows)w.Shutdown();runner.Close();}
      // Each call re-serializes raw, so it reflects edits made so far. Clone detaches the element
      // from the parsed document.
      JsonElement Element()=>JsonDocument.Parse(raw.ToJsonString()).RootElement.Clone();
      async Task<PlayerWindow> Create(int index){
        var a=new Assignment{Id="sports-test-"+index,DisplayId="test",Mode="window",GroupMode="repeat",ScreenIds=new(){"testscreen"}};
        // The screen sits at x −20000 with a size of 960×540, matching the window bounds below.
        var screen=new PhysicalScreen("testscreen","Test",-20_000,0,960,540,100,true,true);
        var w=new PlayerWindow(a,screen,"test",new(-20_000,0,960,540)){Opacity=0,ShowInTaskbar=false};
        // The window is shown before Initialize is awaited with the shell folder and a fresh plan
        // copy.
        w.Show();await w.Initialize(env,Path.Combine(AppContext.BaseDirectory,"shell"),Element(),new(),0);return w;
      }
    };
    Application.Run(runner);
    return exit;
  }
}
