/*
 * Checks project transformations that work on copies: resizing an album to a new format, saving
 * and loading custom format presets and page designs, generating a cover, and the auto-designer's
 * rules for photo counts, per-style ranges and splitting and sampling photos. Preset and design
 * storage both hang off DesignLibrary.Folder, so each test points it at a fresh temporary folder
 * before touching disk. The presets file lives in the parent of that folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Quasatro;
using Xunit;

namespace Quasatro.Tests
{
    public class FormatTests
    {
        [Fact]
        public void CopyMapsPageSpineAndBleedZonesAndLeavesTheOriginal()
        {
            // Old page 200×200 with 3 mm bleed and 10 mm spine, so the front cover starts at x =
            // 200 + 10 = 210.
            var src = new AlbumProject { Name = "Nozze", PageWidthMm = 200, PageHeightMm = 200, BleedMm = 3, SpineMm = 10, MarginMm = 10, GapMm = 4, SafeMm = 6 };
            var cover = new Spread { IsCover = true };
            cover.Frames.Add(new PhotoFrame { X = 210, Y = -3, W = 203, H = 206, BorderMm = 2 });        // front, into the bleed
            cover.Items.Add(new DecorItem { X = 200, Y = 90, W = 10, H = 20, FontSizePt = 10 });     // centred on the spine
            var inner = new Spread();
            inner.Frames.Add(new PhotoFrame { X = 100, Y = 100, W = 50, H = 50 });
            src.Spreads.Add(cover);
            src.Spreads.Add(inner);
            string before = src.ToJson();

            // New format 300×250 with 5 mm bleed and 20 mm spine: horizontal ratio 1.5, vertical
            // ratio 1.25.
            AlbumProject p = FormatCopier.Copy(src, 300, 250, 5, 20);

            // The source must serialize identically afterwards, so Copy may not change it.
            Assert.Equal(before, src.ToJson());
            // The name gains the new page size in centimetres, 300 and 250 mm as 30 and 25.
            Assert.Equal("Nozze (30×25)", p.Name);
            Assert.Equal(new[] { 300.0, 250, 5, 20 }, new[] { p.PageWidthMm, p.PageHeightMm, p.BleedMm, p.SpineMm });
            // Sizes without an axis follow the smaller ratio, 1.25.
            Assert.Equal(new[] { 12.5, 5, 7.5 }, new[] { p.MarginMm, p.GapMm, p.SafeMm });

            // Cover zones are mapped by region, not by plain scaling: X 210 is old page plus
            // spine, so it becomes 300 + 20 = 320; W 203 is page plus bleed, so it becomes 300 +
            // 5; Y −3 and H 206 = 200 + 2×3 become −5 and 250 + 2×5 = 260; the border follows the
            // smaller ratio, 2 × 1.25.
            PhotoFrame front = p.Spreads[0].Frames[0];
            Assert.Equal(320, front.X, 6);          // after the new spine
            Assert.Equal(305, front.W, 6);          // page plus the new bleed
            Assert.Equal(-5, front.Y, 6);
            Assert.Equal(260, front.H, 6);
            Assert.Equal(2.5, front.BorderMm, 6);

            // The item sat centred at 205, the middle of the old spine from 200 to 210; the new
            // spine runs from 300 to 320, and the item's width scales by 1.25.
            DecorItem spineText = p.Spreads[0].Items[0];
            Assert.Equal(310, spineText.X + spineText.W / 2, 6);   // still on the spine's middle
            Assert.Equal(12.5, spineText.W, 6);

            // Inner pages scale each axis on its own: x and width by 1.5, y and height by 1.25.
            PhotoFrame f = p.Spreads[1].Frames[0];
            Assert.Equal(new[] { 150, 125, 75, 62.5 }, new[] { f.X, f.Y, f.W, f.H });
        }

        [Fact]
        public void CustomPresetsAreSavedLoadedAndACorruptFileSetAside()
        {
            string root = TempDir.Make();
            DesignLibrary.Folder = Path.Combine(root, "Design");
            // With no presets file yet, LoadCustom returns an empty list.
            Assert.Empty(FormatPresets.LoadCustom());

            FormatPresets.SaveCustom(new List<FormatPreset> { new FormatPreset { Name = "Lab X", PageWidthMm = 305, PageHeightMm = 305, BleedMm = 4, SpineMm = 15 } });
            // Loaded presets are flagged Custom and display with a star prefix.
            FormatPreset back = Assert.Single(FormatPresets.LoadCustom());
            Assert.True(back.Custom);
            Assert.Equal("★ Lab X", back.ToString());
            Assert.Equal(new[] { 305.0, 305, 4, 15 }, new[] { back.PageWidthMm, back.PageHeightMm, back.BleedMm, back.SpineMm });

            string file = Path.Combine(root, "formati.json");
            // An unparseable file yields no presets and is renamed aside with the .corrotto
            // suffix.
            File.WriteAllText(file, "{ non è json");
            Assert.Empty(FormatPresets.LoadCustom());
            Assert.False(File.Exists(file));
            Assert.True(File.Exists(file + ".corrotto"));
            // Because .corrotto is already taken, the next corrupt file gets a numbered suffix
            // instead of replacing it.
            File.WriteAllText(file, "[[[");
            Assert.Empty(FormatPresets.LoadCustom());
            Assert.True(File.Exists(file + ".corrotto2"));

            // The built-in list: 6 squares, 10 sizes both ways, 2 cards and a magazine.
            List<FormatPreset> builtIn = FormatPresets.BuiltIn();
            // 6 + 10×2 + 2 + 1 = 29.
            Assert.Equal(29, builtIn.Count);
            // Every album preset carries the same 3 mm bleed and 12 mm spine.
            Assert.All(builtIn.Where(b => b.Name.StartsWith("Album")), b => Assert.Equal(new[] { 3.0, 12 }, new[] { b.BleedMm, b.SpineMm }));
        }
    }

    public class DesignTests
    {
        [Fact]
        public void SavedDesignsAreCleanCopiesThatLoadAndDelete()
        {
            DesignLibrary.Folder = Path.Combine(TempDir.Make(), "Design");
            AlbumProject p = AlbumProjectTests.SampleAlbum();
            Spread page = p.Spreads[1];

            // A design made from the cover is stored as an ordinary spread.
            SavedDesign d = DesignLibrary.FromSpread(p, p.Spreads[0], "Copertina / mia");
            Assert.False(d.Spread.IsCover);

            // The design is a deep copy: the page's frames keep their photos while the copy's
            // frames are emptied.
            d = DesignLibrary.FromSpread(p, page, "Due foto/sposi");
            Assert.Equal("b.jpg", page.Frames[0].PhotoPath);           // the page keeps its photos
            Assert.Equal(2, d.PhotoCount);
            PhotoFrame f = d.Spread.Frames[0];
            Assert.Null(f.PhotoPath);
            // Pan, zoom, exposure and tone are reset to neutral values, while the frame's shape
            // and its 120 mm width are kept.
            Assert.Equal(new object[] { 0.0, 1.0, 0.0, null, FrameShape.Ellipse, 120.0 },
                new object[] { f.PanX, f.Zoom, f.Exposure, f.ToneColor, f.Shape, f.W });
            // The layout key is dropped and the page width is taken from the project, 200 mm.
            Assert.Null(d.Spread.LayoutKey);
            Assert.Equal(200, d.PageWidthMm);

            DesignLibrary.Save(d);
            // A slash in the name becomes an underscore, so the name maps to a single file name.
            Assert.EndsWith("Due foto_sposi.design.json", DesignLibrary.FileFor("Due foto/sposi"));
            // An unreadable file and a design without a size are left out.
            File.WriteAllText(Path.Combine(DesignLibrary.Folder, "rotto.design.json"), "{");
            DesignLibrary.Save(new SavedDesign { Name = "zero", Spread = new Spread() });
            // Of the three files only the properly saved design loads: the truncated JSON and the
            // design without a page size are skipped.
            SavedDesign loaded = Assert.Single(DesignLibrary.LoadAll());
            Assert.Equal("Due foto/sposi", loaded.Name);
            Assert.Equal("Ciao", loaded.Spread.Items[0].Text);

            // Delete takes the display name, slash included, and resolves the file the same way
            // Save does.
            DesignLibrary.Delete("Due foto/sposi");
            Assert.DoesNotContain(DesignLibrary.LoadAll(), x => x.Name == "Due foto/sposi");
        }

        [Fact]
        public void CoverHasFrontPhotoTitleSpineAndMonogram()
        {
            // 300 mm pages, 3 mm bleed and a 12 mm spine.
            var p = new AlbumProject { Name = "Anna & Marco", PageWidthMm = 300, PageHeightMm = 300, BleedMm = 3, SpineMm = 12 };
            Spread c = CoverDesigner.Create(p, "front.jpg");
            Assert.True(c.IsCover);
            PhotoFrame f = Assert.Single(c.Frames);
            // The front photo starts after page and spine (312), reaches into the top bleed (−3),
            // and spans page plus one bleed across (303) and page plus both bleeds down (306).
            Assert.Equal(new[] { 312.0, -3, 303, 306 }, new[] { f.X, f.Y, f.W, f.H });
            Assert.Equal(3, c.Items.Count);
            // With a photo behind it, the title is white with a shadow.
            Assert.Equal("#FFFFFF", c.Items[0].Color);
            Assert.True(c.Items[0].Shadow);
            Assert.Equal(90, c.Items[1].Rotation);
            // The spine text is rotated 90 degrees and centred on 300 + 12/2 = 306.
            Assert.Equal(306, c.Items[1].X + c.Items[1].W / 2, 6);
            Assert.Equal("monogramma", c.Items[2].Kind);
            Assert.Equal("A&M", c.Items[2].Text);

            // No photo: gold title; a spine under 6 mm gets no text.
            p.SpineMm = 4;
            // A blank name falls back to a default title.
            p.Name = " ";
            c = CoverDesigner.Create(p, null);
            Assert.Empty(c.Frames);
            // Only the title and the monogram remain; without recognisable initials the monogram
            // becomes a heart.
            Assert.Equal(2, c.Items.Count);
            Assert.Equal("Il nostro album", c.Items[0].Text);
            Assert.Equal("oro", c.Items[0].Color);
            Assert.Equal("♥", c.Items[1].Text);
        }

        /// <summary>
        /// Two names joined by &amp;, e or + give both initials; after di, one name gives one
        /// initial and two names give both; text with no recognised names gives a heart.
        /// </summary>
        [Theory]
        [InlineData("Anna & Marco Visconti", "A&M")]
        [InlineData("Anna e Marco", "A&M")]
        [InlineData("Giulia + Luca", "G&L")]
        [InlineData("Matrimonio di Anna", "A")]
        [InlineData("Battesimo di Sofia Rossi", "S&R")]
        [InlineData("Il nostro album", "♥")]
        [InlineData("", "♥")]
        public void CoverInitials(string title, string expected)
        {
            Assert.Equal(expected, CoverDesigner.Initials(title));
        }

        [Fact]
        public void AutoDesignRulesForPhotosPagesAndRanges()
        {
            // The middle of the range per sheet, within min and max and what is available.
            Assert.Equal(12, AutoDesigner.SuggestedPhotos(100, 4, 2, 4));
            // Only 5 photos are available, so 12 is capped at 5.
            Assert.Equal(5, AutoDesigner.SuggestedPhotos(5, 4, 2, 4));
            // With no sheets, no photos are suggested.
            Assert.Equal(0, AutoDesigner.SuggestedPhotos(10, 0, 2, 4));

            int min, max;
            // The Minimal style overrides the requested 3..5 with 2..2.
            AutoDesigner.EffectiveRange(DesignStyle.Minimal, 3, 5, out min, out max);
            Assert.Equal((2, 2), (min, max));
            // A request of 0..0 is raised to 1..1.
            AutoDesigner.EffectiveRange(DesignStyle.Classico, 0, 0, out min, out max);
            Assert.Equal((1, 1), (min, max));

            // 10 items into 3 chunks: the remainder goes to the first chunk, giving 4, 3, 3.
            Assert.Equal(new[] { 4, 3, 3 }, AutoDesigner.Split(Enumerable.Range(0, 10).Select(i => "p" + i).ToList(), 3).Select(c => c.Count));
            // Asking for more chunks than there are items gives one item per chunk and no empty
            // chunks.
            Assert.Equal(new[] { 1, 1 }, AutoDesigner.Split(new List<string> { "a", "b" }, 5).Select(c => c.Count));
            // An empty list still yields one empty chunk.
            Assert.Single(AutoDesigner.Split(new List<string>(), 3));

            var groups = new List<List<string>>
            {
                Enumerable.Range(0, 5).Select(i => "a" + i).ToList(),
                Enumerable.Range(0, 3).Select(i => "b" + i).ToList(),
                Enumerable.Range(0, 2).Select(i => "c" + i).ToList()
            };
            // Picks 6 of 10 photos, shared in proportion to the group sizes 5, 3 and 2.
            List<List<string>> picked = AutoDesigner.PickPhotos(groups, 6);
            Assert.Equal(new[] { 3, 2, 1 }, picked.Select(g => g.Count));
            Assert.Equal(new[] { "a0", "a2", "a4" }, picked[0]);          // evenly spaced
            // Fewer photos than groups: the largest groups get one each.
            Assert.Equal(new[] { "a2", "b1" }, AutoDesigner.PickPhotos(groups, 2).SelectMany(g => g));
            // Asking for at least as many photos as exist returns the very same list object, not a
            // copy.
            Assert.Same(groups, AutoDesigner.PickPhotos(groups, 10));
        }
    }
}
