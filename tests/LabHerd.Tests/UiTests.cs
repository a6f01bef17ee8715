/*
 * Exercises the main window and its Slider control. Window tests start a MainForm through Kit,
 * press buttons by their caption and read private fields by name. Slider tests drive its mouse
 * handlers directly, also by name through Kit. Th holds the palette as static state shared by
 * every form in the process, so tests that change the theme set it back to dark in finally. The
 * theme and view choices are written to settings.ini under Kit.ConfigHome and read back by the
 * next start.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

/// <summary>The window as a whole (pages, theme, view, saved settings) and the rules of the UI classes.</summary>
public class UiTests
{
    /// <summary>
    /// The order matches the nav buttons, because the view test passes an index into this array to
    /// ShowPage.
    /// </summary>
    static readonly string[] Pages = { "pgSetup", "pgPlace", "pgTune", "pgRun", "pgExpert", "pgHelp" };

    /// <summary>
    /// Presses at the first x and moves through the rest at a fixed y of 14. It never releases, so
    /// DragDone can only fire from a later Release.
    /// </summary>
    static Slider Drag(Slider s, params int[] xs)
    {
        Kit.Call(s, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, xs[0], 14, 0));
        foreach (int x in xs.Skip(1)) Kit.Call(s, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, x, 14, 0));
        return s;
    }
    /// <summary>
    /// The release is always at x 0, yet the test expects 6 after a drag to 217, so where the
    /// pointer is released does not set the value.
    /// </summary>
    static void Release(Slider s) { Kit.Call(s, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 0, 14, 0)); }

    /// <summary>
    /// Renders the whole control off screen and samples one pixel, so the test checks painted
    /// colours rather than properties.
    /// </summary>
    static Color Pixel(Control c, int x, int y)
    {
        using (var b = new Bitmap(c.Width, c.Height))
        {
            c.DrawToBitmap(b, new Rectangle(0, 0, c.Width, c.Height));
            return b.GetPixel(x, y);
        }
    }

    // Every control the theme walk colours, checked against the current palette.
    static void AssertThemed(MainForm f)
    {
        Assert.Equal(Th.Bg.ToArgb(), f.BackColor.ToArgb());
        // The button names the mode a click would switch to, not the current one.
        Assert.Equal(Th.Dark ? "Light mode" : "Dark mode", Kit.Get<Button>(f, "bTheme").Text);
        Assert.All(Kit.All(f).OfType<CardPanel>(), c => Assert.Equal(Th.Card.ToArgb(), c.BackColor.ToArgb()));
        var lanes = Kit.All(f).OfType<Lane>().ToList();
        Assert.NotEmpty(lanes);
        Assert.All(lanes, l => Assert.Equal(Th.Bg.ToArgb(), l.BackColor.ToArgb()));
        Assert.All(lanes, l => Assert.Equal(Th.Card.ToArgb(), l.LCore.BackColor.ToArgb()));
        Assert.Equal(Th.Input.ToArgb(), Kit.Get<TextBox>(f, "tModel").BackColor.ToArgb());
        Assert.Equal(Th.Text.ToArgb(), Kit.Get<TextBox>(f, "tModel").ForeColor.ToArgb());
    }

    [Fact]
    public void StartsWithAllPagesBuiltAndThemed()
    {
        var f = Kit.Start();
        try
        {
            var nav = Kit.Get<List<Button>>(f, "navButtons").Select(b => Kit.Norm(b.Text)).ToArray();
            Assert.Equal(new[] { "1 Setup", "2 Place it", "3 Tune", "4 Run", "5 Expert", "Help" }, nav);
            foreach (string p in Pages)
            {
                var page = Kit.Get<Panel>(f, p);
                Assert.NotEmpty(page.Controls.Cast<Control>());
                Assert.Same(f, page.FindForm());
            }
            Assert.True(Kit.Get<Panel>(f, "pgSetup").Visible);
            Assert.NotNull(Kit.Find<Label>(f, "Your model"));
            // RAM and drive lanes exist even with no GPU, and the map sits on Place it.
            Assert.True(Kit.Get<List<Lane>>(f, "lanes").Count >= 2);
            // The map sits inside a container on the page, so its grandparent is the page.
            Assert.Same(Kit.Get<Panel>(f, "pgPlace"), Kit.Get<PoolMap>(f, "placeMap").Parent.Parent);
            AssertThemed(f);
        }
        finally { Kit.Close(f); }
    }

    [Fact]
    public void ThemeButtonRecoloursTheWindow()
    {
        Th.Set(true);
        var f = Kit.Start("theme=dark\r\n");
        try
        {
            Assert.True(Th.Dark);
            // These dark colours are captured first, so the test can show that the toggle changes
            // them and the second click restores them.
            Color darkBg = f.BackColor, darkCard = Kit.All(f).OfType<CardPanel>().First().BackColor;
            Kit.Click(f, "Light mode");
            Assert.False(Th.Dark);
            Assert.NotEqual(darkBg.ToArgb(), f.BackColor.ToArgb());
            Assert.NotEqual(darkCard.ToArgb(), Kit.All(f).OfType<CardPanel>().First().BackColor.ToArgb());
            AssertThemed(f);
            Kit.Click(f, "Dark mode");
            Assert.True(Th.Dark);
            Assert.Equal(darkBg.ToArgb(), f.BackColor.ToArgb());
            AssertThemed(f);
        }
        finally { Kit.Close(f); Th.Set(true); }
    }

    [Fact]
    public void ViewButtonHidesAndShowsAdvancedCards()
    {
        var f = Kit.Start("view=simple\r\n");
        try
        {
            var adv = Kit.Get<HashSet<Control>>(f, "advanced").OfType<CardPanel>().ToList();
            Assert.NotEmpty(adv);
            // Climbs parents until one is a page panel and returns that page's name. First throws
            // if a card is on no page.
            Func<Control, string> pageOf = c => { while (c.Parent != null && !Pages.Any(p => Kit.Get<Panel>(f, p) == c.Parent)) c = c.Parent; return Pages.First(p => Kit.Get<Panel>(f, p) == c.Parent); };
            Action<bool> check = shown =>
            {
                foreach (CardPanel c in adv)
                {
                    // The card's page is shown first, because WinForms reports Visible as false
                    // for any control whose parent is hidden.
                    Kit.Call(f, "ShowPage", Array.IndexOf(Pages, pageOf(c)));
                    Assert.Equal(shown, c.Visible);
                }
            };
            Assert.Equal("All settings", Kit.Get<Button>(f, "bView").Text);
            check(false);
            Kit.Click(f, "All settings");
            Assert.Equal("Simple view", Kit.Get<Button>(f, "bView").Text);
            check(true);
            Kit.Click(f, "Simple view");
            check(false);
        }
        finally { Kit.Close(f); }
    }

    [Fact]
    public void ClosingSavesThemeAndViewAndTheNextStartRestoresThem()
    {
        Th.Set(true);
        var f = Kit.Start();
        // The home folder is kept so the second start and the file read use the same settings.
        string home = Kit.ConfigHome;
        try
        {
            Kit.Click(f, "Light mode");
            Kit.Click(f, "All settings");
        }
        finally { Kit.Close(f); }
        // Entries end in CRLF, so the checks below include the line ending.
        string ini = File.ReadAllText(Path.Combine(home, "LabHerd", "settings.ini"));
        Assert.Contains("theme=light\r\n", ini);
        Assert.Contains("view=all\r\n", ini);

        // The static theme would otherwise still be light from the first form, and the test could
        // not show that the file restored it.
        Th.Set(true);   // as a new process starts
        f = Kit.Start(null, home);
        try
        {
            Assert.False(Th.Dark);
            Assert.False(Kit.Get<bool>(f, "simpleView"));
            Assert.Equal("Simple view", Kit.Get<Button>(f, "bView").Text);
            AssertThemed(f);
        }
        finally { Kit.Close(f); Th.Set(true); }
    }

    // A drag stays within 0..Limit however far the pointer goes; code may set any value up to Max.
    // ValueChanged follows the drag, DragDone fires once on release and only when the value moved.
    [Fact]
    public void SliderDragNeverPassesLimit()
    {
        using (var s = new Slider { Width = 218, Max = 10, Limit = 6 })
        {
            int changed = 0, done = 0;
            s.ValueChanged += delegate { changed++; };
            s.DragDone += delegate { done++; };
            // Traced: 100, 180 and 500 all end clamped at Limit 6. With no release yet, done stays
            // 0.
            Drag(s, 100, 180, 500);
            Assert.Equal(6, s.Value);
            Assert.Equal(0, done);
            // A new press at -50 moves the value from 6 to 0. The release below counts as a
            // change, so done becomes 1.
            Drag(s, -50);
            Assert.Equal(0, s.Value);
            Release(s);
            Assert.Equal(1, done);
            Assert.True(changed >= 2);
            Drag(s, 0, -20); Release(s);
            Assert.Equal(1, done);                    // no change, no re-place

            s.Value = 9; Assert.Equal(9, s.Value);    // code is held to Max only
            s.Value = 50; Assert.Equal(10, s.Value);
            Assert.Equal(1, done);
            // The value starts at 10 from code, and the drag pulls it back down to Limit 6 even at
            // the far right edge.
            Drag(s, 217); Release(s);
            Assert.Equal(6, s.Value);
            s.Limit = 0; Drag(s, 217);
            Assert.Equal(0, s.Value);
        }
    }

    // Past Soft the fill is amber; at or below it (and with no Soft at all) it is the Fill colour.
    [Fact]
    public void SliderPastSoftTurnsAmber()
    {
        using (var f = new Form())
        using (var s = new Slider { Width = 218, Max = 12, Limit = 12, Value = 8, Fill = Color.FromArgb(139, 92, 246), BackColor = Color.Black })
        {
            f.Controls.Add(s);
            // With a Value of 8 of 12, x 50 lies inside the filled part of the 218 pixel track.
            Assert.Equal(s.Fill.ToArgb(), Pixel(s, 50, 14).ToArgb());
            s.Soft = 8;
            // A Value equal to Soft is not past it, so the fill keeps the Fill colour.
            Assert.Equal(s.Fill.ToArgb(), Pixel(s, 50, 14).ToArgb());
            s.Value = 9;
            Assert.Equal(Th.Warn.ToArgb(), Pixel(s, 50, 14).ToArgb());
            s.Soft = 12;
            Assert.Equal(s.Fill.ToArgb(), Pixel(s, 50, 14).ToArgb());
        }
    }
}
