/*
 * Drives the Pip view on the shared UI thread from the support code. Each test gets a fresh host
 * form, shows the view through PipView.Show while answering the message box it raises, then
 * reaches the mascot's menu, mouse handlers and clamp method by reflection. The saved-position
 * file is set aside before each test and put back after it, so every test starts with no saved
 * position. The Localizer tests restore the UI culture and the file they change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Pip.Util;
using Pip.View;
using Xunit;

/// <summary>The Pip view: the mascot window and its menu, drag and chat window, shown as the add-in shows it.</summary>
public sealed class ViewTests : IDisposable
{
    static readonly string LocationFile = Path.Combine(Logger.Folder, "bg");
    readonly UiThread _ui = new();
    /// <summary>
    /// Field initializers run before the constructor body, so the file's old content is captured
    /// here before the constructor deletes it.
    /// </summary>
    readonly string? _location = File.Exists(LocationFile) ? File.ReadAllText(LocationFile) : null;
    IDisposable? _pip;

    public ViewTests() => File.Delete(LocationFile);

    public void Dispose()
    {
        // Do invokes through Main, so the view must be disposed before _ui.Dispose closes that
        // form.
        if (_pip != null) _ui.Do(_pip.Dispose);
        _ui.Dispose();
        if (_location is null) File.Delete(LocationFile); else File.WriteAllText(LocationFile, _location);
    }

    /// <summary>Shows the view, answering the box that says DirectComposition could not start; the mascot window.</summary>
    Form Show()
    {
        // Show blocks in the box's modal loop until the box is answered. Answering therefore
        // starts Show with BeginInvoke, clicks OK from this thread, and only then waits for Show
        // to finish.
        _ui.Answering(() => _pip = PipView.Show(_ui.Main, Paths.Bin), "OK");
        // The window is found by type name. Disposed forms are skipped so that one left over from
        // an earlier show cannot match.
        return UiThread.OpenForms().Single(f => f.GetType().Name == "PipWindow" && !f.IsDisposed);
    }

    static PipChatForm? Chat() => UiThread.OpenForms().OfType<PipChatForm>().FirstOrDefault(f => !f.IsDisposed);

    /// <summary>
    /// The menu is read from the mascot's private _menu field. Single throws if no item, or more
    /// than one, carries the label.
    /// </summary>
    void Click(Form mascot, string label) =>
        _ui.Do(() => ((ContextMenuStrip)Private.Get(mascot, "_menu")!).Items.Cast<ToolStripItem>().Single(i => i.Text == label).PerformClick());

    static Point Corner(Form mascot)
    {
        var area = Screen.PrimaryScreen!.WorkingArea;
        // For example, a 1920×1040 working area at the origin and a 200×200 mascot give (1660,
        // 770).
        return new Point(area.Right - mascot.Width - 60, area.Bottom - mascot.Height - 70);
    }

    [Fact]
    public void The_mascot_shows_borderless_in_the_corner_and_logs_why_its_page_did_not_start()
    {
        var mascot = Show();
        Assert.True(PipView.IsVisible(_pip!));
        Assert.Equal(FormBorderStyle.None, mascot.FormBorderStyle);
        Assert.Equal(Corner(mascot), mascot.Location);
        // The Replace drops the exception type name that may follow "ce", so the check holds
        // either way.
        Assert.Contains("cedcomp.dll", File.ReadAllText(Path.Combine(Logger.Folder, "bt")).Replace("ceSystem.DllNotFoundException: ", "ce"));
    }

    [Fact]
    public void The_menu_toggles_the_chat_resets_the_position_and_hides_both_until_revealed()
    {
        var mascot = Show();
        _ui.Do(() => mascot.Location = new Point(100, 100));
        Click(mascot, "Cb");
        Assert.True(Chat()!.Visible);
        Click(mascot, "Cb");
        Assert.False(Chat()!.Visible);

        Click(mascot, "CC");
        Assert.Equal(Corner(mascot), mascot.Location);
        // The saved file holds left and top joined by "W".
        Assert.Equal($"{mascot.Left}W{mascot.Top}", File.ReadAllText(LocationFile));

        Click(mascot, "Cb");
        Click(mascot, "CD");
        Assert.False(mascot.Visible || Chat()!.Visible);
        Assert.False(PipView.IsVisible(_pip!));
        _ui.Do(() => PipView.Reveal(_pip!));
        Assert.True(PipView.IsVisible(_pip!));

        var chat = Chat()!;
        _ui.Do(_pip!.Dispose);
        _pip = null;
        Assert.True(mascot.IsDisposed && chat.IsDisposed);
    }

    [Fact]
    public void A_drag_moves_the_mascot_by_the_cursors_offset_and_the_next_show_starts_where_it_was_left()
    {
        var mascot = Show();
        // The event arguments always carry (10, 10). The mascot's movement therefore has to come
        // from Cursor.Position, which each call sets first.
        void Mouse(string handler, MouseButtons button, int x, int y)
        {
            Cursor.Position = new Point(x, y);
            Private.Call(mascot.GetType(), handler, mascot, new MouseEventArgs(button, 1, 10, 10, 0));
        }
        _ui.Do(() =>
        {
            mascot.Location = new Point(300, 200);
            // Pressing at (310, 210) on a window at (300, 200) gives an offset of (10, 10). Moving
            // the cursor to (250, 180) then places the window at (240, 170).
            Mouse("OnMouseDown", MouseButtons.Left, 310, 210);
            Mouse("OnMouseMove", MouseButtons.Left, 250, 180);
            Mouse("OnMouseUp", MouseButtons.Left, 250, 180);
        });
        Assert.Equal(new Point(240, 170), mascot.Location);
        Assert.Equal("240W170", File.ReadAllText(LocationFile));

        _ui.Do(_pip!.Dispose);
        // A new show reads the saved position instead of the corner.
        Assert.Equal(new Point(240, 170), Show().Location);
    }

    [Fact]
    public void The_chat_window_opens_beside_the_mascot_follows_it_and_only_hides_when_the_user_closes_it()
    {
        var mascot = Show();
        _ui.Do(() => mascot.Location = new Point(600, 400));
        Click(mascot, "Cb");
        var chat = Chat()!;
        Assert.Equal(mascot.Left, chat.Right);
        _ui.Do(() => mascot.Location = new Point(650, 420));
        // After the move, the chat's right edge still meets the mascot's left edge and their
        // bottoms stay level.
        Assert.Equal((mascot.Left, mascot.Bottom), (chat.Right, chat.Bottom));

        _ui.Do(chat.Close);
        // Close only hides the chat. CloseForGood is what disposes it.
        Assert.False(chat.Visible || chat.IsDisposed);
        _ui.Do(chat.CloseForGood);
        Assert.True(chat.IsDisposed);
    }

    [Fact]
    public void The_mascot_keeps_three_quarters_of_itself_on_the_screen_under_its_centre()
    {
        var mascot = Show();
        var area = Screen.PrimaryScreen!.WorkingArea;
        Point Clamp(int x, int y) => (Point)Private.Call(mascot.GetType(), "ClampToScreen", mascot, new Point(x, y))!;
        // Up to a quarter of the mascot may hang off the area: with a 200-pixel width and the
        // area's left at 0, the clamped left is -50.
        Assert.Equal(new Point(area.Left - mascot.Width / 4, area.Top - mascot.Height / 4), Clamp(-5000, -5000));
        Assert.Equal(new Point(area.Right - mascot.Width * 3 / 4, area.Bottom - mascot.Height * 3 / 4), Clamp(area.Right, area.Bottom));
        // A point that is already in range comes back unchanged.
        Assert.Equal(new Point(10, 20), Clamp(10, 20));
    }

    [Fact]
    public void Saved_strings_come_back_for_their_culture_and_English_for_another()
    {
        var kept = Path.Combine(Logger.Folder, "bV");
        var before = File.Exists(kept) ? File.ReadAllText(kept) : null;
        var culture = CultureInfo.CurrentUICulture;
        try
        {
            Localizer.SaveCulture("fr-FR", JsonSerializer.SerializeToElement(new { By = "Discuter", Extra = "ignored" }));
            CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
            var french = Localizer.LoadStrings(Paths.Temp());
            // "BZ" was not saved, so it comes back as "CC". "Extra" is not a known key and is
            // dropped.
            Assert.Equal(("Discuter", "CC"), (french["By"], french["BZ"]));
            Assert.False(french.ContainsKey("Extra"));
            CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
            // Another culture gets the default "Cb" rather than the saved French string.
            Assert.Equal("Cb", Localizer.LoadStrings(Paths.Temp())["By"]);
        }
        finally
        {
            CultureInfo.CurrentUICulture = culture;
            if (before is null) File.Delete(kept); else File.WriteAllText(kept, before);
        }
    }

    [Fact]
    public void A_bundled_culture_file_is_chosen_by_full_name_then_language()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Paths.Temp(), "U", "bv")).FullName;
        File.WriteAllText(Path.Combine(folder, "bw"), "{}");
        // FindCultureFile is static, so it is called with a null target.
        string? Choose(string culture) => (string?)Private.Call(typeof(Localizer), "FindCultureFile", null, folder, culture);
        Assert.Equal(Path.Combine(folder, "bwCa"), Choose("BW"));
        Assert.Equal(Path.Combine(folder, "bwCa"), Choose("bw-AT"));
        // A culture with no bundled file, by full name or by language, yields null.
        Assert.Null(Choose("de-AT"));
        Assert.Null(Choose("bX-1"));
    }
}
