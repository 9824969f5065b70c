/*
 * Drives PlayerWindow from the Dortatia assembly against the WebView2 stub, reading results from
 * the stub's text box, which is the view's first child control. Each test opens a window and waits
 * for the home page, then navigates or raises the full-screen event and checks what the box or the
 * form shows. Parallel test runs are turned off for the whole assembly.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PlayerWindowTests
{
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    static readonly Type Player = Assembly.Load("Dortatia").GetType("PlayerWindow");

    // Creates the window as Main does, shows it (or starts Initialize as Shown does) and waits for the home page.
    static Form Open(out WebView2 view, bool show = true)
    {
        // PlayerWindow and its constructor are not public, so the instance is created with
        // nonPublic set to true.
        Form window = (Form)Activator.CreateInstance(Player, true);
        view = (WebView2)Player.GetField("view", Private).GetValue(window);
        if (show)
            window.Show();
        else
            Player.GetMethod("Initialize", Private).Invoke(window, new object[] { null, EventArgs.Empty });
        // Polls at most 1000 times with 10 ms sleeps, about ten seconds, until the box has text;
        // DoEvents lets the awaited initialization continue on this thread. On timeout it returns
        // anyway and the assertions fail.
        for (int i = 0; i < 1000 && view.Controls[0].Text.Length == 0; i++)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return window;
    }

    [Fact]
    public void ShowsTheHomePage()
    {
        using Form window = Open(out WebView2 view);

        Assert.StartsWith("200 OK\r\nContent-Type: text/html; charset=utf-8\r\n", view.Controls[0].Text);
        Assert.Contains("href=\"https://code.example/ipvio-stream\"", view.Controls[0].Text);
    }

    [Theory]
    [InlineData("dortatia-global/", "200 OK\r\nContent-Type: text/html; charset=utf-8\r\n")]
    [InlineData("dortatia-global/ui-scale.js", "200 OK\r\nContent-Type: text/javascript; charset=utf-8\r\n")]
    [InlineData("dortatia-global/nada.js", "404 Not Found\r\n")]
    [InlineData("dortatia-global/index.html.", "404 Not Found\r\n")]
    [InlineData("player/index.html", "404 Not Found\r\n")]
    public void ServesOnlyThePlayerFiles(string path, string response)
    {
        using Form window = Open(out WebView2 view);

        // The response text begins with the status line and headers, so the expected text is a
        // prefix; a trailing dot or a path outside dortatia-global gets 404.
        view.CoreWebView2.Navigate("http://dortatia.invalid/" + path);

        Assert.StartsWith(response, view.Controls[0].Text);
    }

    [Fact]
    public void CancelsNavigationOutsideThePlayer()
    {
        using Form window = Open(out WebView2 view);
        string home = view.Controls[0].Text;

        view.CoreWebView2.Navigate("https://example.org/");

        // PlayerWindow cancels this navigation, so the stub returns before touching the box and
        // the home page text stays.
        Assert.Equal(home, view.Controls[0].Text);
    }

    [Fact]
    public void FollowsThePageFullScreen()
    {
        // Not shown: a shown window's state Mono reads back from X, and on 64-bit misreads as Normal.
        using Form window = Open(out WebView2 view, show: false);
        CoreWebView2 core = view.CoreWebView2;
        // A field-like event keeps its handlers in a private field of the same name; invoking that
        // delegate calls what PlayerWindow subscribed, since no page here raises the event.
        var changed = (EventHandler<object>)typeof(CoreWebView2).GetField("ContainsFullScreenElementChanged", Private).GetValue(core);
        PropertyInfo fullScreen = typeof(CoreWebView2).GetProperty("ContainsFullScreenElement");

        fullScreen.SetValue(core, true);
        changed(core, EventArgs.Empty);
        Assert.Equal(FormBorderStyle.None, window.FormBorderStyle);
        Assert.Equal(FormWindowState.Maximized, window.WindowState);

        fullScreen.SetValue(core, false);
        changed(core, EventArgs.Empty);
        Assert.Equal(FormBorderStyle.Sizable, window.FormBorderStyle);
        Assert.Equal(FormWindowState.Normal, window.WindowState);
    }
}
