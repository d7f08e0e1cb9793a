/*
 * Opens the manager form hidden and off-screen with a test storage root, runs its capture test and
 * writes either a PASS line or the exception text to a result file next to the executable.
 */
namespace VelmeVel.Player;
public static class WizardTest {
  public static int Run() {
    // TestRoot is set before the form is built, so the form reads and writes only the test
    // profile. result defaults to 1.
    LocalStore.TestRoot??=Path.Combine(AppContext.BaseDirectory,"wizard-test-profile"); Application.SetHighDpiMode(HighDpiMode.PerMonitorV2); Application.EnableVisualStyles(); int result=1; using var form=new ManagerForm(false){Opacity=0,ShowInTaskbar=false,StartPosition=FormStartPosition.Manual,Location=new(-20_000,-20_000)};
    form.Shown+=async (_,_)=>{try{await form.CaptureTest();File.WriteAllText(Path.Combine(AppContext.BaseDirectory,"wizard-test-result.txt"),"PASS native WebView wizard loads, protected bridge responds, automatic checks displayed; no installation, pairing or startup change");result=0;}catch(Exception e){File.WriteAllText(Path.Combine(AppContext.BaseDirectory,"wizard-test-result.txt"),e.ToString());}finally{form.CloseTest();}};
    // Returns after CloseTest closes the form.
    Application.Run(form);return result;
  }
}
