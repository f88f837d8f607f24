/*
 * Gates plugin commands on holding a licence lease, and hosts a WPF window for signing in,
 * refreshing, releasing a seat and buying a plan. Require reads the lease from one lazily created
 * shared client. When no lease is found in an interactive desktop session it opens the window
 * once, and it throws OperationCanceledException if a lease is still missing. It then starts at
 * most one background refresh per 30 minutes. In the window, every button runs through one helper
 * that disables the buttons while a server call is pending, and a purchase starts a cancellable
 * poll for paid access.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using ObtaVio.Licensing;
namespace ObtaVio.AutoCAD;
public static class LicenseGate
{
    /// <summary>
    /// These fields are shared across all calls. refreshAfter starts at the default minimum, so the
    /// first Require that finds a lease refreshes at once. refreshing stops a new refresh from
    /// starting while one is still running.
    /// </summary>
    private static LicenseClient? client; private static DateTimeOffset refreshAfter; private static bool refreshing;
    public static bool Commercial => true;
    /// <summary>
    /// The client is built from the loaded configuration on first access and reused after that.
    /// </summary>
    private static LicenseClient Client => client ?? (client = new LicenseClient(LicenseConfiguration.Load()));
    public static void Require(bool interactive = true)
    {
        if (!Commercial) return;
        // An InvalidOperationException from Current is treated the same as having no lease.
        Lease? lease=null; try{ lease=Client.Current;}catch(InvalidOperationException){}
        if(lease==null)
        {
            // Non-interactive callers and non-desktop hosts skip the window, so the second read
            // throws unless a lease has appeared meanwhile.
            if(interactive&&Commands.IsDesktop) Show();
            try{ lease=Client.Current;}catch(InvalidOperationException){}
            if(lease==null) throw new OperationCanceledException("Open SBARLICENSE to start your 30-day trial or sign in.");
        }
        // refreshAfter moves 30 minutes ahead before the task starts, so refreshes stay spaced
        // even when they fail. Refresh errors are swallowed, and finally clears the flag so a
        // later call can start the next refresh.
        if(!refreshing&&DateTimeOffset.UtcNow>=refreshAfter)
        {
            refreshing=true;refreshAfter=DateTimeOffset.UtcNow.AddMinutes(30);
            _=Task.Run(async()=>{ try{ await Client.Refresh(); }catch{} finally{refreshing=false;} });
        }
    }
    public static void RequireCommand()
    {
        if(!Commercial) return;
        // Only commands named OBTAVIO or starting with SBAR are gated; with no active document
        // the name is empty and nothing is checked.
        var command=Commands.Doc?.CommandInProgress??"";
        // The SBAR prefix is matched case-insensitively, but OBTAVIO must match exactly.
        if(command.StartsWith("SBAR",StringComparison.OrdinalIgnoreCase)||command=="OBTAVIO") Require();
    }
    public static void Show()
    {
        if(!Commands.IsDesktop){Commands.Doc?.Editor.WriteMessage("\nRun SBARLICENSE in graphical AutoCAD to sign in.");return;}
        ShowWindow();
    }
    // Kept apart so hosts without WPF can run Show.
    static void ShowWindow()
    {
        var win=new Window{Title="OBTAVIO — Licence manager",Width=480,Height=650,MaxHeight=SystemParameters.WorkArea.Height*.9,ResizeMode=ResizeMode.NoResize,WindowStartupLocation=WindowStartupLocation.CenterOwner,Icon=ObtaVio.UI.Branding.Logo};
        var panel=new StackPanel{Margin=new Thickness(24)};
        win.Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        // closed lets async handlers skip updating a dismissed window. purchaseWait holds the
        // token source of the current purchase poll, and closing the window cancels it.
        bool closed=false; CancellationTokenSource? purchaseWait=null;
        win.Closed+=(_,_)=>{closed=true;purchaseWait?.Cancel();};
        panel.Children.Add(new TextBlock{Text="Your ObtaVio licence",FontSize=24,Margin=new Thickness(0,0,0,12)});
        var status=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,15)};panel.Children.Add(status);
        if(!Commercial)
        {
            status.Text="This is the existing development build. Commercial trials are managed by the commercial installer."; panel.Children.Add(new Button{Content="Close",IsCancel=true,Margin=new Thickness(0,15,0,0)});
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(win);return;
        }
        // A lease shows its email, plan and both expiry times in local time. An identity without a
        // lease shows the account's access message, and otherwise sign-in instructions appear. Any
        // exception's message replaces the status.
        void Update(){ try{var lease=Client.Current; status.Text=lease is null?(Client.HasIdentity?Client.AccountEmail+"\n"+Client.AccessMessage+"\nYou can buy or manage your subscription below.":"Sign in with your email. Your first eligible sign-in starts a 30-day trial."):$"{lease.Email}\n{lease.Plan} access until {lease.EntitlementExpiresUtc.ToLocalTime():dd MMM yyyy}\nOffline session valid until {lease.ExpiresUtc.ToLocalTime():dd MMM yyyy HH:mm}";}catch(Exception ex){status.Text=ex.Message;}}
        Update();
        panel.Children.Add(new TextBlock{Text="Email address"});TextBox email=new(){Margin=new Thickness(0,5,0,10)};panel.Children.Add(email);
        Button send=new(){Content="Send sign-in code",Padding=new Thickness(8),Margin=new Thickness(0,0,0,12)};panel.Children.Add(send);
        panel.Children.Add(new TextBlock{Text="Code from your email"});TextBox code=new(){Margin=new Thickness(0,5,0,10)};panel.Children.Add(code);
        Button signIn=new(){Content="Sign in / start 30-day trial",Padding=new Thickness(8)};panel.Children.Add(signIn);
        var actions=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,12,0,0)};panel.Children.Add(actions);
        Button refresh=new(){Content="Refresh licence",Padding=new Thickness(10,7,10,7)},release=new(){Content="Sign out / release seat",Padding=new Thickness(10,7,10,7),Margin=new Thickness(8,0,0,0)};actions.Children.Add(refresh);actions.Children.Add(release);
        ComboBox plans=new(){DisplayMemberPath="Name",Margin=new Thickness(0,18,0,8)};panel.Children.Add(plans);
        Button buy=new(){Content="Buy / Upgrade",Padding=new Thickness(10),IsEnabled=false};panel.Children.Add(buy);
        TextBlock billingNote=new(){Text="Sign in before buying. Payment opens securely in your browser.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,0)};panel.Children.Add(billingNote);
        // While the action runs, all buttons are disabled. An HttpRequestException becomes a
        // connection message. Afterwards Buy is re-enabled only with a signed-in identity and a
        // selected plan.
        async Task Work(Func<Task> action){send.IsEnabled=signIn.IsEnabled=refresh.IsEnabled=release.IsEnabled=buy.IsEnabled=false;try{await action();}catch(Exception ex){status.Text=(Client.HasIdentity?Client.AccountEmail+"\n":"")+(ex is HttpRequestException?"Unable to reach the licence server. Check your internet connection.":ex.Message);}finally{send.IsEnabled=signIn.IsEnabled=refresh.IsEnabled=release.IsEnabled=true;buy.IsEnabled=Client.HasIdentity&&plans.SelectedItem is not null;}}
        send.Click+=async(_,_)=>await Work(async()=>{await Client.SendCode(email.Text.Trim());status.Text="Check your email for the sign-in code. It expires in 10 minutes.";});
        // Sign-in, refresh and sign-out each cancel any pending purchase poll before changing the
        // lease.
        signIn.Click+=async(_,_)=>await Work(async()=>{purchaseWait?.Cancel();await Client.SignIn(email.Text.Trim(),code.Text.Trim());code.Clear();Update();});
        refresh.Click+=async(_,_)=>await Work(async()=>{purchaseWait?.Cancel();await Client.Refresh();Update();});
        release.Click+=async(_,_)=>await Work(async()=>{purchaseWait?.Cancel();await Client.SignOut();Update();});
        async Task AwaitPurchase()
        {
            // Each new poll cancels the previous one. The ReferenceEquals checks below let only
            // the latest poll update the UI or clear purchaseWait.
            purchaseWait?.Cancel();
            var wait=new CancellationTokenSource();
            purchaseWait=wait;
            billingNote.Text="Complete payment in your browser. This window checks for confirmation automatically for 10 minutes. You can also use Refresh licence.";
            try
            {
                var confirmed=await Client.WaitForPaidAccess(TimeSpan.FromMinutes(10),TimeSpan.FromSeconds(10),wait.Token);
                if(!closed&&ReferenceEquals(purchaseWait,wait)){Update();billingNote.Text=confirmed?"Payment confirmed. Your paid licence is active.":"Automatic checking has finished. Select Refresh licence after payment confirmation.";}
            }
            catch(OperationCanceledException) when(wait.IsCancellationRequested){}
            catch(Exception){if(!closed&&ReferenceEquals(purchaseWait,wait)){Update();billingNote.Text="Automatic checking is unavailable. Select Refresh licence after payment confirmation.";}}
            finally{if(ReferenceEquals(purchaseWait,wait))purchaseWait=null;wait.Dispose();}
        }
        buy.Click+=async(_,_)=>await Work(async()=>{if(plans.SelectedItem is not BillingPlanOption plan)return;purchaseWait?.Cancel();var link=await Client.Checkout(plan.Id);if(!Uri.TryCreate(link.Url,UriKind.Absolute,out var uri)||uri.Scheme!=Uri.UriSchemeHttps||uri.UserInfo!=""||(uri.Host!="lemonsqueezy.com"&&!uri.Host.EndsWith(".lemonsqueezy.com",StringComparison.OrdinalIgnoreCase)))throw new InvalidOperationException("The checkout address could not be verified.");Process.Start(new ProcessStartInfo(uri.AbsoluteUri){UseShellExecute=true});billingNote.Text=link.Message;bool paidAlready=false;try{paidAlready=Client.Current?.Plan=="Paid";}catch(InvalidOperationException){}if(!closed&&!paidAlready)_=AwaitPurchase();});
        // Plans load once the window appears. Buy is enabled only when the service reports
        // purchases available, the user is signed in and a plan is selected. A failure here only
        // changes the billing note, so sign-in still works.
        win.Loaded+=async(_,_)=>{try{var reply=await Client.BillingPlans();plans.ItemsSource=reply.Plans;if(reply.Plans.Length>0)plans.SelectedIndex=0;buy.IsEnabled=reply.Available&&Client.HasIdentity&&plans.SelectedItem is not null;if(!reply.Available)billingNote.Text="Online purchases are not configured yet.";}catch{billingNote.Text="Purchases are temporarily unavailable. You can still sign in or refresh your licence.";}};
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(win);
    }
}
