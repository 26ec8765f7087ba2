/*
 * Tests pin down AlbumProject behaviour: saving and loading through files and JSON, defaults for
 * fields missing from older files, repair of photo groups, labels and geometry of cover and inner
 * spreads, which photos count as used, copying and resetting frame settings, and hit testing.
 * SampleAlbum builds the shared fixture that several tests start from, and TempDir gives each file
 * test its own folder. The assembly attribute turns off parallel runs for every test in this
 * assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Quasatro;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quasatro.Tests
{
    public class AlbumProjectTests
    {
        /// <summary>
        /// The cover made by CoverDesigner sits at index 0, so inner spreads start at index 1. The
        /// first inner frame carries non-default crop, tone and shape values, so a round trip that
        /// drops any of them fails the field checks. c.jpg appears only as a background photo.
        /// </summary>
        internal static AlbumProject SampleAlbum()
        {
            var p = new AlbumProject { Name = "Anna & Marco", PageWidthMm = 200, PageHeightMm = 150, BleedMm = 3, SpineMm = 10 };
            p.Photos.AddRange(new[] { "a.jpg", "b.jpg", "c.jpg" });
            p.Groups.Add(new PhotoGroup { Name = "Chiesa", Photos = { "a.jpg", "b.jpg" } });
            p.Groups.Add(new PhotoGroup { Name = "Festa", Photos = { "c.jpg" } });
            p.Spreads.Add(CoverDesigner.Create(p, "a.jpg"));
            var inner = new Spread { Background = "#F6F1E7", LayoutKey = "k1", BackgroundPhoto = "c.jpg", BackgroundOpacity = 0.4 };
            inner.Frames.Add(new PhotoFrame { X = 10, Y = 10, W = 120, H = 80, PhotoPath = "b.jpg", PanX = 0.5, Zoom = 2, Exposure = 1, ToneColor = "#704214", ToneAmount = 0.8, Shape = FrameShape.Ellipse });
            // X = 210 lies past the 200 mm width of one page, so this empty frame starts beyond
            // the first page.
            inner.Frames.Add(new PhotoFrame { X = 210, Y = 10, W = 80, H = 120 });
            inner.Items.Add(new DecorItem { Text = "Ciao", X = 30, Y = 100, W = 60, H = 20 });
            p.Spreads.Add(inner);
            p.Spreads.Add(new Spread());
            // One positive and one negative score. After a reload, the test also checks that an
            // unknown key or a null key reads as 0.
            p.LayoutScores["k1"] = 2;
            p.LayoutScores["k2"] = -1;
            return p;
        }

        [Fact]
        public void SaveAndLoadGiveBackTheSameAlbum()
        {
            AlbumProject p = SampleAlbum();
            string dir = TempDir.Make();
            string path = Path.Combine(dir, "nozze.albumproj");
            p.Save(path);
            Assert.Equal(dir, p.SavedFromFolder);

            AlbumProject back = AlbumProject.Load(path);
            // Comparing ToJson strings checks every serialized field at once. The next line checks
            // that FromJson followed by ToJson is stable without going through a file.
            Assert.Equal(p.ToJson(), back.ToJson());
            Assert.Equal(p.ToJson(), AlbumProject.FromJson(p.ToJson()).ToJson());
            Assert.Equal(3, back.Spreads.Count);
            Assert.Same(back.Spreads[0], back.Cover);
            Assert.Equal(2, back.InnerSpreads.Count);
            PhotoFrame f = back.Spreads[1].Frames[0];
            Assert.Equal(new object[] { "b.jpg", 0.5, 2.0, 1.0, "#704214", FrameShape.Ellipse },
                new object[] { f.PhotoPath, f.PanX, f.Zoom, f.Exposure, f.ToneColor, f.Shape });
            Assert.Equal("Ciao", back.Spreads[1].Items[0].Text);
            Assert.Equal(2, back.LayoutScore("k1"));
            Assert.Equal(-1, back.LayoutScore("k2"));
            Assert.Equal(0, back.LayoutScore("nessuno"));
            Assert.Equal(0, back.LayoutScore(null));
        }

        [Fact]
        public void OlderFileGetsDefaultsAndGroups()
        {
            string path = Path.Combine(TempDir.Make(), "vecchio.albumproj");
            // Most fields are left out, to check the defaults that Load supplies: Zoom 1, Opacity
            // 1, white border and background, and empty items and scores.
            File.WriteAllText(path, "{\"Name\":\"Vecchio\",\"Photos\":[\"x.jpg\",\"y.jpg\"],\"Spreads\":[{\"Frames\":[{\"X\":5,\"W\":50,\"H\":40}]}]}");
            AlbumProject p = AlbumProject.Load(path);

            PhotoFrame f = p.Spreads[0].Frames[0];
            Assert.Equal(1, f.Zoom);
            Assert.Equal(1, f.Opacity);
            Assert.Equal("#FFFFFF", f.BorderColor);
            Assert.Equal("#FFFFFF", p.Spreads[0].Background);
            Assert.Empty(p.Spreads[0].Items);
            Assert.Empty(p.LayoutScores);
            // A loaded album always has a group holding every imported photo.
            Assert.Equal("Gruppo 1", Assert.Single(p.Groups).Name);
            Assert.Equal(new[] { "x.jpg", "y.jpg" }, p.Groups[0].Photos);
        }

        [Fact]
        public void EnsureGroupsPutsStraysInTheFirstGroupOnce()
        {
            var p = new AlbumProject();
            p.Photos.AddRange(new[] { "a.jpg", "b.jpg", "c.jpg" });
            p.Groups.Add(new PhotoGroup { Name = "Uno" });
            p.Groups.Add(new PhotoGroup { Name = "Due", Photos = { "b.jpg" } });
            // The second call must change nothing. a.jpg and c.jpg belong to no group, so they go
            // into the first group "Uno" exactly once, and b.jpg stays in "Due".
            p.EnsureGroups();
            p.EnsureGroups();
            Assert.Equal(new[] { "a.jpg", "c.jpg" }, p.Groups[0].Photos);
            Assert.Equal(new[] { "b.jpg" }, p.Groups[1].Photos);
        }

        [Fact]
        public void LabelsWidthsAndCentresFollowCoverAndInnerSpreads()
        {
            AlbumProject p = SampleAlbum();
            Assert.Equal(new[] { "Copertina", "Pag. 1-2", "Pag. 3-4" }, Enumerable.Range(0, 3).Select(p.LabelFor));

            Spread cover = p.Spreads[0], inner = p.Spreads[1];
            // Only the cover gets the spine. Its width is 200 + 10 + 200 = 410, and an inner
            // spread is 2 × 200 = 400.
            Assert.Equal(10, p.SpineFor(cover));
            Assert.Equal(0, p.SpineFor(inner));
            Assert.Equal(410, p.WidthFor(cover));
            Assert.Equal(400, p.WidthFor(inner));
            // Cover centres: the left page at 200 / 2 = 100, the spine at 200 + 10 / 2 = 205, and
            // the right page at 210 + 100 = 310. Without a spine they become 100, 200 and 300.
            Assert.Equal(new double[] { 100, 205, 310 }, p.CentersFor(cover));
            Assert.Equal(new double[] { 100, 200, 300 }, p.CentersFor(inner));

            // Without a cover the first spread is pages 1-2.
            p.Spreads.RemoveAt(0);
            Assert.Null(p.Cover);
            Assert.Equal("Pag. 1-2", p.LabelFor(0));
        }

        [Fact]
        public void UsedPhotosAreThoseInFrames()
        {
            AlbumProject p = SampleAlbum();
            Assert.True(p.IsPhotoUsed("a.jpg"));     // cover front
            Assert.True(p.IsPhotoUsed("b.jpg"));
            // A background photo alone does not count as used. PhotoPaths lists only b.jpg because
            // the second frame has no photo.
            Assert.False(p.IsPhotoUsed("c.jpg"));    // only a background photo
            Assert.Equal(new[] { "b.jpg" }, p.Spreads[1].PhotoPaths());
        }

        [Fact]
        public void CropAndAdjustmentResetsAndCopies()
        {
            var src = new PhotoFrame { X = 1, Y = 2, W = 3, H = 4, PhotoPath = "s.jpg", Exposure = 0.5, Contrast = 0.2, Temperature = -0.3, Saturation = 0.4,
                BlackWhite = true, ToneColor = "#112233", ToneAmount = 0.6, Shape = FrameShape.Rounded, CornerMm = 4, BorderMm = 2, BorderColor = "#000000",
                Shadow = true, Opacity = 0.7, FeatherMm = 9, PanX = -1, PanY = 0.6, Zoom = 3 };
            var dst = new PhotoFrame { X = 10, Y = 20, W = 30, H = 40, PhotoPath = "d.jpg" };

            // Only the look of the frame is copied: shape, corner, border, shadow, opacity and
            // feather. Position, photo and adjustments stay as they were, so Exposure and
            // ToneAmount remain 0.
            dst.CopyStyleFrom(src);
            Assert.Equal(new object[] { FrameShape.Rounded, 4.0, 2.0, "#000000", true, 0.7, 9.0 },
                new object[] { dst.Shape, dst.CornerMm, dst.BorderMm, dst.BorderColor, dst.Shadow, dst.Opacity, dst.FeatherMm });
            Assert.Equal(new object[] { 10.0, 20.0, 30.0, 40.0, "d.jpg", 0.0, 0.0 },
                new object[] { dst.X, dst.Y, dst.W, dst.H, dst.PhotoPath, dst.Exposure, dst.ToneAmount });

            // Colour adjustments are copied but the crop is not: Zoom stays 1 instead of taking
            // the source's 3.
            dst.CopyAdjustmentsFrom(src);
            Assert.Equal(new object[] { 0.5, 0.2, -0.3, 0.4, true, "#112233", 0.6 },
                new object[] { dst.Exposure, dst.Contrast, dst.Temperature, dst.Saturation, dst.BlackWhite, dst.ToneColor, dst.ToneAmount });
            Assert.Equal(1, dst.Zoom);

            // The two resets clear adjustments and crop back to their neutral values but leave the
            // frame shape as Rounded.
            src.ResetAdjustments();
            src.ResetCrop();
            Assert.Equal(new object[] { 0.0, 0.0, 0.0, 0.0, false, null, 0.0, 0.0, 0.0, 1.0 },
                new object[] { src.Exposure, src.Contrast, src.Temperature, src.Saturation, src.BlackWhite, src.ToneColor, src.ToneAmount, src.PanX, src.PanY, src.Zoom });
            Assert.Equal(FrameShape.Rounded, src.Shape);
        }

        [Fact]
        public void HitTestCoversFramesAndItemsEdgesIncluded()
        {
            // Edges count as inside. This frame spans x from -3 to 47 and y from 10 to 30, so 47.1
            // and 9.9 fall just outside.
            var f = new PhotoFrame { X = -3, Y = 10, W = 50, H = 20 };
            Assert.True(f.Contains(-3, 10));
            Assert.True(f.Contains(47, 30));
            Assert.False(f.Contains(47.1, 20));
            Assert.False(f.Contains(0, 9.9));
            var d = new DecorItem { X = 5, Y = 5, W = 10, H = 10 };
            Assert.True(d.Contains(15, 15));
            Assert.False(d.Contains(4.9, 6));
        }
    }

    static class TempDir
    {
        public static string Make()
        {
            // The "N" format writes the GUID as 32 hex digits without hyphens, so each call makes
            // a new folder. Nothing here deletes it afterwards.
            string d = Path.Combine(Path.GetTempPath(), "quasatro-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }
    }
}
