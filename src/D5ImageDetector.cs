using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenCvSharp;

namespace AutoVantage
{
    // Finds pieces of the D5 window by what they look like, not by asking the UI Automation
    // tree.  Everything here works on the raw colours of the D5 window:
    //
    //     Render queue icon    - the small white logo, top right
    //     Render button        - the blue button in the lower right of the queue
    //     Select all           - the label in the upper left of the queue, with its checkbox
    //
    // The queue panel moves around and scales and the window is resizable, so none of this can
    // be pinned to a coordinate.  Instead the shapes are matched by best-correlation: white maps
    // are compared with the whole template list across a range of scales, and the best match
    // wins.  The label beside the "Select all" checkbox can say anything, so its checkbox is
    // classified by colour instead: empty is a plain square, checked is blue with a light mark,
    // half checked is blue with a light line; anything else is unknown and the checkbox is left
    // alone.
    //
    // When the hints know the language or the last matching label template, label searches are
    // restricted to it.  The icon's first detection searches only the 0.8 to 1.25 band while
    // remembering the scale it settled on, and every later detection searches around that scale.
    // A match below NarrowBandMinScore is re-run across the full range 0.6 to 2.5, and a match
    // there that only scores below FullSearchIconMinScore is thrown away.
    internal static class D5ImageDetector
    {
        // Candidate window scale range, relative to the template crops.
        private const double MinScale = 0.6, MaxScale = 2.5, ScaleStep = 0.025;
        private const int MinShapeHeight = 8;   // smaller than this is noise or a letter otherwise

        // Match thresholds, on normalised 0-1 cross-correlation (with both shapes Gaussian-
        // blurred first).
        internal const double ButtonTextMinScore = 0.6; // the words inside the blue button
        internal const double LabelMinScore = 0.6;      // the "Select all" wording
        internal const double IconMinScore = 0.6;       // the logo

        // The second-best peak must stay at least this far below the best for the best to count
        // as unique.
        internal const double UniqueMargin = 0.1;

        // The first band of a run searches only sizes the window plausibly renders the shapes at.
        private const double HintBandLow = 0.8, HintBandHigh = 1.25;
        // A band-search score at or above NarrowBandMinScore is kept; anything lower re-searches
        // the full range.  A full-range match below FullSearchIconMinScore is rejected.
        private const double NarrowBandMinScore = 0.9, FullSearchIconMinScore = 0.8;

        // Optional trace for diagnosis.
        internal static Action<string> Trace { get; set; }

        private static void Log(string message)
        {
            if (Trace != null) Trace(message);
        }

        // The scale range one detection should search: 0.8x to 1.25x of the scale the last
        // detection settled on when there is one, otherwise the full range.
        private static void ScaleRange(D5ImageHints hints, out double minScale, out double maxScale)
        {
            // With a learned scale the band is 0.8x to 1.25x of it, clamped to MinScale..MaxScale;
            // e.g. a learned 1.5 gives 1.2 to 1.875, and a learned 2.4 gives 1.92 to 2.5.
            if (hints != null && hints.UiScale.HasValue)
            {
                minScale = Math.Max(MinScale, hints.UiScale.Value * HintBandLow);
                maxScale = Math.Min(MaxScale, hints.UiScale.Value * HintBandHigh);
                return;
            }
            minScale = MinScale; maxScale = MaxScale;
        }

        // The PNGs' white shape in its tight bounding box, with antialiased edges kept.
        internal static List<ShapeTemplate> LoadTemplates(string folder, string prefix)
        {
            // render_button_* cross the blue button's shading, so theirs is taken from the text
            // colour alone rather than as everything that is white.
            bool textOnBlue = prefix.StartsWith("render_button", StringComparison.OrdinalIgnoreCase);
            var templates = new List<ShapeTemplate>();
            if (!Directory.Exists(folder)) return templates;
            foreach (var path in Directory.GetFiles(folder, prefix + "*.png").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                using (Mat bgr = Cv2.ImRead(path, ImreadModes.Color))
                {
                    // An unreadable file yields an empty Mat; it and a file without a usable shape
                    // are reported and skipped.
                    Mat map = bgr.Empty() ? null : TightWhiteMap(bgr, textOnBlue);
                    if (map == null) { Console.WriteLine("D5 image template has no usable white shape: " + path); continue; }
                    templates.Add(new ShapeTemplate { Name = Path.GetFileName(path), WhiteMap = map });
                }
            return templates;
        }

        // "de" from "render_button_de.png" or "selectall_de_1.png"; null for the logo.
        internal static string TemplateLanguage(string templateName)
        {
            // The language is the first two-letter, all-letter part of the name split on '_'; a
            // null name is treated as empty and gives null.
            return Path.GetFileNameWithoutExtension(templateName ?? "").Split('_').FirstOrDefault(t => t.Length == 2 && t.All(char.IsLetter));
        }

        internal static void DisposeTemplates(IEnumerable<ShapeTemplate> templates)
        {
            foreach (var template in templates) template.WhiteMap.Dispose();
        }

        // Tight bounding box of a single template's white shape, antialiasing kept at the edges.
        private static Mat TightWhiteMap(Mat bgr, bool textOnBlue)
        {
            using (Mat mask = textOnBlue ? ButtonTextMask(bgr) : WhiteMask(bgr))
            {
                Rect bounds = NonZeroBounds(mask);
                // A mask with no pixels gives an empty Rect, so shapes under 3x3 px and blank
                // images both yield null.
                if (bounds.Width < 3 || bounds.Height < 3) return null;
                // Clone copies the crop out of the mask so the returned Mat survives the mask's
                // disposal.
                using (Mat cropped = new Mat(mask, bounds)) return cropped.Clone();
            }
        }
        // Saturated blue (the Render button's fill, never the text on it).
        internal static Mat BlueMask(Mat bgr)
        {
            using (Mat hsv = new Mat()) { Cv2.CvtColor(bgr, hsv, ColorConversionCodes.BGR2HSV); Mat m = new Mat(); Cv2.InRange(hsv, BlueLow, BlueHigh, m); return m; }
        }
        // Near-white anti-aliased pixels only, excluding blue (which has plenty of V too).
        internal static Mat WhiteMask(Mat bgr)
        {
            using (Mat hsv = new Mat()) { Cv2.CvtColor(bgr, hsv, ColorConversionCodes.BGR2HSV); Mat m = new Mat(); Cv2.InRange(hsv, WhiteLow, WhiteHigh, m); return m; }
        }
        internal static Mat ButtonTextMask(Mat bgr)
        {
            using (Mat hsv = new Mat()) { Cv2.CvtColor(bgr, hsv, ColorConversionCodes.BGR2HSV); Mat m = new Mat(); Cv2.InRange(hsv, ButtonTextLow, ButtonTextHigh, m); return m; }
        }
        // Light marks on a blue checkbox, with a little more saturation allowed than button text.
        private static Mat CheckMarkMask(Mat bgr)
        {
            using (Mat hsv = new Mat()) { Cv2.CvtColor(bgr, hsv, ColorConversionCodes.BGR2HSV); Mat m = new Mat(); Cv2.InRange(hsv, ButtonTextLow, CheckMarkHigh, m); return m; }
        }
        private static Rect NonZeroBounds(Mat binary)
        {
            using (Mat findings = new Mat())
            {
                Cv2.FindNonZero(binary, findings);
                if (findings.Empty()) return new Rect();
                return Cv2.BoundingRect(findings);
            }
        }
        private static Rect Clip(Rect rect, Size size)
        {
            int left = Math.Max(0, rect.X), top = Math.Max(0, rect.Y), right = Math.Min(size.Width, rect.X + rect.Width), bottom = Math.Min(size.Height, rect.Y + rect.Height);
            return right <= left || bottom <= top ? new Rect() : new Rect(left, top, right - left, bottom - top);
        }
        private static Point CenterOf(Rect rect) { return new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2); }
        private static string Show(Rect rect) { return rect.X + "," + rect.Y + " " + rect.Width + "x" + rect.Height; }

        // Compares two white shapes by resizing `candidate` to the template's size and taking
        // the correlation coefficient between them - aspect too different and the shapes cannot
        // match, so score 0 straight away.  Both images are blurred first so that near matches
        // spread out in score rather than all saturating at 1.0.
        private static double CompareShapes(Mat candidate, Mat template)
        {
            double candidateAspect = (double)candidate.Width / candidate.Height, templateAspect = (double)template.Width / template.Height;
            // Aspect ratios more than e^0.35, about 1.42 times, apart score 0 without resizing.
            if (Math.Abs(Math.Log(candidateAspect / templateAspect)) > 0.35) return 0;
            using (Mat resized = new Mat())
            using (Mat candidateBlur = new Mat())
            using (Mat templateBlur = new Mat())
            using (Mat result = new Mat())
            {
                // Resizing to exactly the template size makes MatchTemplate give a single 1x1
                // result, read at (0,0).
                Cv2.Resize(candidate, resized, template.Size(), 0, 0, InterpolationFlags.Area);
                Cv2.GaussianBlur(resized, candidateBlur, new Size(3, 3), 0, 0);
                Cv2.GaussianBlur(template, templateBlur, new Size(3, 3), 0, 0);
                Cv2.MatchTemplate(candidateBlur, templateBlur, result, TemplateMatchModes.CCoeffNormed);
                float score = result.At<float>(0, 0);
                // A uniform crop gives zero variance and a NaN or infinite coefficient, which
                // counts as no match.
                return float.IsNaN(score) || float.IsInfinity(score) ? 0 : score;
            }
        }

        // Peaks of the best match, across all templates, scores 0-1: up to five local bests of
        // every template's own match map per scale that score over minScore, found by suppressing
        // the best and continuing until no more rise above the threshold.  Scales below 1 are
        // area-averaged, the others linearly interpolated.  Peaks that land inside another,
        // stronger peak are the same shape found by two templates and are dropped.
        private static List<Peak> FindShapePeaks(Mat whiteMap, IList<ShapeTemplate> templates, double minScore, double minScale, double maxScale)
        {
            var raw = new List<Peak>();
            using (Mat subjectBlur = new Mat())
            {
                Cv2.GaussianBlur(whiteMap, subjectBlur, new Size(3, 3), 0, 0);
                foreach (var template in templates)
                    for (double scale = minScale; scale <= maxScale + 1e-9; scale += ScaleStep)
                    {
                        int width = (int)Math.Round(template.WhiteMap.Width * scale), height = (int)Math.Round(template.WhiteMap.Height * scale);
                        // Scaled templates shorter than MinShapeHeight, narrower than half of it,
                        // or larger than the searched map are skipped; MatchTemplate needs the
                        // template to fit inside the image.
                        if (height < MinShapeHeight || width < MinShapeHeight / 2 || width > whiteMap.Width || height > whiteMap.Height) continue;
                        using (Mat resized = new Mat())
                        using (Mat templateBlur = new Mat())
                        using (Mat result = new Mat())
                        {
                            Cv2.Resize(template.WhiteMap, resized, new Size(width, height), 0, 0, scale < 1 ? InterpolationFlags.Area : InterpolationFlags.Linear);
                            Cv2.GaussianBlur(resized, templateBlur, new Size(3, 3), 0, 0);
                            Cv2.MatchTemplate(subjectBlur, templateBlur, result, TemplateMatchModes.CCoeffNormed);
                            Cv2.PatchNaNs(result, 0);
                            // Correlation can exceed 1 on flat or degenerate patches; zeroing
                            // anything over 1.0001 keeps such values from becoming peaks.
                            Cv2.Threshold(result, result, 1.0001, 0, ThresholdTypes.TozeroInv);   // Inf away as well
                            for (int peak = 0; peak < 5; peak++)
                            {
                                double best, ignored1; Point ignored2, bestAt;
                                Cv2.MinMaxLoc(result, out ignored1, out best, out ignored2, out bestAt);
                                if (best < minScore) break;
                                raw.Add(new Peak { Bounds = new Rect(bestAt.X, bestAt.Y, width, height), Score = best, Template = template.Name, Scale = scale });
                                // The suppression box is centred on the top-left of the match, so
                                // it also clears neighbouring offsets on every side before the
                                // next MinMaxLoc; up to five peaks per template and scale.
                                Cv2.Rectangle(result, new Rect(bestAt.X - width / 2, bestAt.Y - height / 2, width, height), Scalar.All(0), -1);
                            }
                        }
                    }
            }
            var kept = new List<Peak>();
            // Taking peaks best first means a weaker duplicate found by another template or scale
            // is the one dropped.
            foreach (var peak in raw.OrderByDescending(p => p.Score))
            {
                Point center = CenterOf(peak.Bounds);
                // Two peaks are the same shape when either contains the other's centre.
                if (kept.Any(kept1 => kept1.Bounds.Contains(center) || peak.Bounds.Contains(CenterOf(kept1.Bounds)))) continue;
                kept.Add(peak);
            }
            return kept;
        }
        private static D5ImageDetection PickUnique(List<Peak> peaks, double minScore, Point offset, string what, out string reason)
        {
            reason = null;
            // An empty list reports a best score of 0.000.
            if (peaks.Count == 0 || peaks[0].Score < minScore) { reason = what + " not found (best score " + (peaks.Count == 0 ? 0 : peaks[0].Score).ToString("F3") + ")."; return null; }
            // The runner-up must stay below both minScore and best minus UniqueMargin; e.g. best
            // 0.92 and second 0.83 is ambiguous, second 0.81 is not.
            if (peaks.Count > 1 && peaks[1].Score >= Math.Max(minScore, peaks[0].Score - UniqueMargin)) { reason = what + " is ambiguous: scores " + peaks[0].Score.ToString("F3") + " and " + peaks[1].Score.ToString("F3") + "."; return null; }
            Rect bounds = new Rect(peaks[0].Bounds.X + offset.X, peaks[0].Bounds.Y + offset.Y, peaks[0].Bounds.Width, peaks[0].Bounds.Height);
            return new D5ImageDetection { Bounds = bounds, Center = CenterOf(bounds), Score = peaks[0].Score, Template = peaks[0].Template };
        }

        // Where each piece is searched: the logo is the icon up at the top right of the window
        // (its shape is small, so searching the 40% x 12% of the window where it can sit keeps
        // the correlation scans cheap at every scale); the button is searched in the lower right
        // quarter of the queue panel, or the whole window when the queue is not known.
        internal static Rect QueueIconRegion(Size window) { return new Rect(window.Width * 6 / 10, 0, window.Width - window.Width * 6 / 10, Math.Max(40, window.Height * 12 / 100)); }
        internal static Rect RenderButtonRegion(Size window, Rect? queue)
        {
            if (!queue.HasValue) return new Rect(0, 0, window.Width, window.Height);
            Rect q = queue.Value;
            return Clip(new Rect(q.X + q.Width / 2, q.Y + q.Height * 3 / 4, q.Width - q.Width / 2, q.Height - q.Height * 3 / 4), window);
        }
        // The "Select all" label sits in the upper left of the queue panel, and its checkbox
        // is just left of the label.
        internal static Rect SelectAllRegion(Size window, Rect? queue)
        {
            if (!queue.HasValue) return new Rect(0, 0, window.Width * 2 / 3, window.Height * 2 / 3);
            Rect q = queue.Value;
            return Clip(new Rect(q.X, q.Y, q.Width / 2, q.Height * 3 / 10), window);
        }

        internal static D5ImageDetection FindQueueIcon(Mat bgr, IList<ShapeTemplate> iconTemplates, D5ImageHints hints, out string reason)
        {
            Rect region = Clip(QueueIconRegion(bgr.Size()), bgr.Size());
            double minScale, maxScale;
            ScaleRange(hints, out minScale, out maxScale);
            using (Mat area = new Mat(bgr, region))
            using (Mat white = WhiteMask(area))
            {
                bool hinted = hints != null && hints.UiScale.HasValue;
                // Without a learned scale only HintBandLow..HintBandHigh is scanned first, so a
                // window near template size is found without running all 77 scale steps of the
                // full range.
                List<Peak> peaks = FindShapePeaks(white, iconTemplates, IconMinScore, hinted ? minScale : HintBandLow, hinted ? maxScale : HintBandHigh);
                D5ImageDetection found = PickUnique(peaks, IconMinScore, region.TopLeft, "Render Queue icon", out reason);
                // A unique but weak band match, or an ambiguous one, falls through to the
                // full-range search rather than being returned.
                if (found == null || found.Score < NarrowBandMinScore)
                {
                    // Nothing good enough in the narrow band: search everywhere.
                    peaks = FindShapePeaks(white, iconTemplates, IconMinScore, MinScale, MaxScale);
                    found = PickUnique(peaks, IconMinScore, region.TopLeft, "Render Queue icon", out reason);
                    // The full range offers many more scales for a wrong shape to fit, so a
                    // stricter floor than IconMinScore applies there.
                    if (found != null && found.Score < FullSearchIconMinScore) { reason = "Render Queue icon not found (best score " + found.Score.ToString("F3") + " is too low)."; found = null; }
                }
                // peaks[0] is the list from whichever search produced found, so the learned scale
                // always belongs to the returned match.
                if (found != null && hints != null) hints.UiScale = peaks[0].Scale;
                return found;
            }
        }
        internal static D5ImageDetection FindRenderButton(Mat bgr, Rect? queue, IList<ShapeTemplate> buttonTemplates, out string reason)
        {
            return FindRenderButton(bgr, queue, buttonTemplates, false, out reason);
        }
        internal static D5ImageDetection FindRenderButtonAnyState(Mat bgr, Rect? queue, IList<ShapeTemplate> buttonTemplates, out string reason)
        {
            return FindRenderButton(bgr, queue, buttonTemplates, true, out reason);
        }
        private static D5ImageDetection FindRenderButton(Mat bgr, Rect? queue, IList<ShapeTemplate> buttonTemplates, bool includeDisabled, out string reason)
        {
            reason = null;
            Rect region = Clip(RenderButtonRegion(bgr.Size(), queue), bgr.Size());

            // First find the blue pills themselves, then match the words inside each one
            // alone, so that each pill is judged by its own text and not through the edges of
            // its neighbour.  When disabled buttons count too, a dimmer blue is accepted and
            // the text of a darker pill is taken from the dimmed text colours.
            var found = new List<D5ImageDetection>();
            int unnamedPills = 0;
            using (Mat area = new Mat(bgr, region))
            using (Mat hsv = new Mat())
            using (Mat pills = new Mat())
            using (Mat letters = new Mat())
            using (Mat disabledLetters = new Mat())
            {
                Cv2.CvtColor(area, hsv, ColorConversionCodes.BGR2HSV);
                Cv2.InRange(hsv, includeDisabled ? DimBlueLow : BlueLow, BlueHigh, pills);
                Cv2.InRange(hsv, ButtonTextLow, ButtonTextHigh, letters);
                if (includeDisabled) Cv2.InRange(hsv, DimButtonTextLow, DimButtonTextHigh, disabledLetters);
                Point[][] contours; HierarchyIndex[] hierarchy;
                Cv2.FindContours(pills, out contours, out hierarchy, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
                foreach (var contour in contours)
                {
                    Rect box = Cv2.BoundingRect(contour);
                    double aspect = (double)box.Width / box.Height;
                    // Pill bounding boxes outside 14-110 px tall, 30-400 px wide, or aspect 1.3 to
                    // 6 are not button-shaped and are skipped before counting.
                    if (box.Height < 14 || box.Height > 110 || box.Width < 30 || box.Width > 400 || aspect < 1.3 || aspect > 6) continue;
                    using (Mat boxArea = new Mat(pills, box))
                        if (Cv2.CountNonZero(boxArea) < box.Width * box.Height * 0.5) continue;   // contour holes (the letters) do not count
                    unnamedPills++;
                    Mat textMask = letters;
                    if (includeDisabled)
                        using (Mat boxHsv = new Mat(hsv, box))
                        using (Mat boxPills = new Mat(pills, box))
                            // Mean brightness of the pill body only: a darker body is a disabled pill.
                            if (Cv2.Mean(boxHsv, boxPills).Val2 < 170)
                                textMask = disabledLetters;
                    // A 3 px inset keeps the pill's antialiased rim out of the letter mask; a pill
                    // 14 px tall leaves 8 rows.
                    Rect inside = new Rect(box.X + 3, box.Y + 3, box.Width - 6, box.Height - 6);
                    using (Mat insideArea = new Mat(textMask, inside))
                    {
                        Rect letterBox = NonZeroBounds(insideArea);
                        // Under 4x4 px of letters is treated as another blue panel, not a button.
                        if (letterBox.Width < 4 || letterBox.Height < 4) continue;   // no letters in it: some other blue panel
                        using (Mat letterCrop = new Mat(insideArea, letterBox))
                        {
                            double score = 0; string name = null;
                            foreach (var template in buttonTemplates)
                            {
                                double s = CompareShapes(letterCrop, template.WhiteMap);
                                if (s > score) { score = s; name = template.Name; }
                            }
                            Log("  blue button " + Show(box) + " text " + letterBox.Width + "x" + letterBox.Height + " best=" + score.ToString("F3") + " " + name);
                            if (score < ButtonTextMinScore) continue;
                            Rect bounds = new Rect(box.X + region.X, box.Y + region.Y, box.Width, box.Height);
                            found.Add(new D5ImageDetection { Bounds = bounds, Center = CenterOf(bounds), Score = score, Template = name });
                        }
                    }
                }
            }
            // Exactly one labelled pill is required; zero and several both return null with a
            // reason.
            if (found.Count == 1) return found[0];
            string tooMany = "Render button is ambiguous: " + found.Count + " blue buttons labelled Render.";
            // The zero-count message speaks of the enabled button even when disabled pills were
            // accepted.
            reason = found.Count == 0 ? "Enabled Render button not found (" + unnamedPills + " blue button-like shapes, none labelled Render)." : tooMany;
            return null;
        }
        // Returns Unknown (with a reason and no checkbox) when the labelled checkbox is not found or
        // its state is too muddy.
        internal static D5SelectAllState FindSelectAll(Mat bgr, Rect? queue, IList<ShapeTemplate> labelTemplates, D5ImageHints hints, out D5ImageDetection checkbox, out string reason)
        {
            IList<ShapeTemplate> templates = labelTemplates;
            // Whichever language the hints know, the running UI is that one.
            if (hints != null && hints.Language != null)
            {
                // A language hint narrows to templates of that language, but only when at least
                // one exists; otherwise all stay.
                var hinted = labelTemplates.Where(t => TemplateLanguage(t.Name) == hints.Language).ToList();
                if (hinted.Count > 0) templates = hinted;
            }
            if (hints != null && hints.LastLabelTemplate != null)
            {
                // The last matching template name narrows further and overrides the language
                // filter when present.
                var narrowed = labelTemplates.Where(t => t.Name == hints.LastLabelTemplate).ToList();
                if (narrowed.Count > 0) templates = narrowed;
            }
            // Most runs find the label right where the last run put it, so first search a box a
            // few label heights across around its last position, at the size it was found at.
            if (hints != null && hints.LastLabel.HasValue)
            {
                var last = hints.LastLabel.Value;
                int labelHeight = last.Height;
                // The quick box reaches 5 label heights left of the last label (room for the
                // checkbox), 2 above, and 5 tall; e.g. a 20 px tall label at (300,100) 60 wide
                // gives (200,60) 200x100.
                Rect quick = Clip(new Rect(last.X - labelHeight * 5, last.Y - labelHeight * 2, last.Width + labelHeight * 7, labelHeight * 5), bgr.Size());
                if (quick.Width > 0 && quick.Height > 0)
                {
                    // When that fails the hints are restored and the whole region is searched again.
                    double? lastScale = hints.UiScale; double lastLabelScale = hints.LastLabelScale; string lastTemplate = hints.LastLabelTemplate;
                    // The quick search only allows the last label scale plus or minus 0.05, i.e.
                    // about four scale steps.
                    D5SelectAllState quickState = FindSelectAllIn(bgr, quick, templates, hints.LastLabelScale - 0.05, hints.LastLabelScale + 0.05, hints, out checkbox, out reason);
                    Point oldCenter = CenterOf(last), newCenter = hints.LastLabel.HasValue ? CenterOf(hints.LastLabel.Value) : new Point(int.MinValue, 0);
                    // A quick result is kept only when the relearned label centre is within 3 px
                    // of the old one; a miss leaves LastLabel unchanged so its centre still
                    // matches, hence Unknown is checked too.
                    if (quickState != D5SelectAllState.Unknown && Math.Abs(newCenter.X - oldCenter.X) <= 3 && Math.Abs(newCenter.Y - oldCenter.Y) <= 3)
                        return quickState;
                    // Restoring all four hints keeps a wrong quick match from biasing the full
                    // search's scale range.
                    hints.UiScale = lastScale; hints.LastLabel = last; hints.LastLabelScale = lastLabelScale; hints.LastLabelTemplate = lastTemplate;
                    Log("  All label is not at its last position; searching the whole area.");
                }
            }
            Rect region = Clip(SelectAllRegion(bgr.Size(), queue), bgr.Size());
            double minScale, maxScale;
            ScaleRange(hints, out minScale, out maxScale);
            return FindSelectAllIn(bgr, region, templates, minScale, maxScale, hints, out checkbox, out reason);
        }
        private static D5SelectAllState FindSelectAllIn(Mat bgr, Rect region, IList<ShapeTemplate> labelTemplates, double minScale, double maxScale, D5ImageHints hints, out D5ImageDetection checkbox, out string reason)
        {
            checkbox = null; reason = null;
            var found = new List<Tuple<D5SelectAllState, D5ImageDetection, Peak>>();
            using (Mat area = new Mat(bgr, region))
            using (Mat white = WhiteMask(area))
            using (Mat blue = BlueMask(area))
            using (Mat lightOnBlue = CheckMarkMask(area))
            using (Mat gray = new Mat())
            {
                Cv2.CvtColor(area, gray, ColorConversionCodes.BGR2GRAY);
                List<Peak> matches = FindShapePeaks(white, labelTemplates, LabelMinScore, minScale, maxScale);
                foreach (var label in matches)
                {
                    Rect box;
                    string why;
                    D5SelectAllState state = ClassifyCheckboxLeftOf(label.Bounds, gray, blue, lightOnBlue, out box, out why);
                    Log("  label " + label.Template + " " + Show(label.Bounds) + " score=" + label.Score.ToString("F3") + " => " + state + ": " + why);
                    if (state == D5SelectAllState.Unknown) continue;
                    Rect bounds = new Rect(box.X + region.X, box.Y + region.Y, box.Width, box.Height);
                    found.Add(Tuple.Create(state, new D5ImageDetection { Bounds = bounds, Center = CenterOf(bounds), Score = label.Score, Template = label.Template, Note = state.ToString() }, label));
                }
            }
            // Only a single labelled checkbox is accepted and taught to the hints; several are
            // ambiguous and change nothing.
            if (found.Count == 1)
            {
                checkbox = found[0].Item2;
                if (hints != null)
                {
                    Peak learned = found[0].Item3;
                    hints.UiScale = learned.Scale;
                    // The learned label is stored in whole-window coordinates, as the quick search
                    // in FindSelectAll expects.
                    hints.LastLabel = new Rect(learned.Bounds.X + region.X, learned.Bounds.Y + region.Y, learned.Bounds.Width, learned.Bounds.Height);
                    hints.LastLabelScale = learned.Scale;
                    hints.LastLabelTemplate = learned.Template;
                }
                return found[0].Item1;
            }
            reason = found.Count == 0 ? "All checkbox not found next to any All label." : "All checkbox is ambiguous: " + found.Count + " labelled checkboxes.";
            return D5SelectAllState.Unknown;
        }
        private static D5SelectAllState ClassifyCheckboxLeftOf(Rect label, Mat gray, Mat blue, Mat lightOnBlue, out Rect box, out string why)
        {
            box = new Rect();
            int labelHeight = label.Height, centerY = label.Y + labelHeight / 2;
            // The square, when there is one, sits left of the label, vertically centred on it,
            // and spans about labelHeight tall.
            Rect leftOfLabel = Clip(new Rect(label.X - labelHeight * 4, centerY - labelHeight * 3 / 2, labelHeight * 4, labelHeight * 3 + 1), gray.Size());
            if (leftOfLabel.Width < labelHeight || leftOfLabel.Height < labelHeight) { why = "no room left of the label"; return D5SelectAllState.Unknown; }
            // A blue filled square first; failing that, any square that stands out from the
            // brightness of the area's top and bottom rows.
            Rect? blueSquare;
            using (Mat blueArea = new Mat(blue, leftOfLabel)) blueSquare = RightmostSquare(blueArea, leftOfLabel, labelHeight, centerY);
            bool blueFill = blueSquare.HasValue;
            if (!blueSquare.HasValue)
                using (Mat areaGray = new Mat(gray, leftOfLabel))
                using (Mat edges = areaGray.Row(0))
                using (Mat edges2 = areaGray.Row(areaGray.Rows - 1))
                using (Mat away = new Mat())
                {
                    // Without a blue square, pixels differing by more than 12 grey levels from the
                    // mean of the box's top and bottom rows mark a square that stands out from the
                    // background.
                    double edge = (edges.Mean().Val0 + edges2.Mean().Val0) / 2;
                    Cv2.Absdiff(areaGray, new Scalar(edge), away);
                    Cv2.Threshold(away, away, 12, 255, ThresholdTypes.Binary);
                    blueSquare = RightmostSquare(away, leftOfLabel, labelHeight, centerY);
                }
            if (!blueSquare.HasValue) { why = "no checkbox-sized square"; return D5SelectAllState.Unknown; }
            box = blueSquare.Value;
            int gap = label.X - (box.X + box.Width);
            // The square must end left of the label with a gap of 1 px to 1.6 label heights plus
            // 2; e.g. a 20 px label allows 1 to 34 px.
            if (gap < 1 || gap > labelHeight * 16 / 10 + 2) { why = "square " + Show(box) + " is " + gap + "px from the label"; return D5SelectAllState.Unknown; }
            // Judge the middle of the square, not its borders.
            int inset = Math.Max(2, box.Width / 7);
            Rect middle = new Rect(box.X + inset, box.Y + inset, box.Width - inset * 2, box.Height - inset * 2);
            using (Mat blueMiddle = new Mat(blue, middle))
            {
                if (!blueFill)
                {
                    // Not a blue box: only a plain, even square counts, as an empty checkbox.
                    using (Mat grayMiddle = new Mat(gray, middle))
                    {
                        Scalar meanGray, stdGray;
                        Cv2.MeanStdDev(grayMiddle, out meanGray, out stdGray);
                        // An empty checkbox must have no blue in its middle and a grey standard
                        // deviation of at most 8.
                        if (Cv2.CountNonZero(blueMiddle) > 0 || stdGray.Val0 > 8)
                        {
                            why = "square " + Show(box) + " is not an empty checkbox (std " + stdGray.Val0.ToString("F1") + ")";
                            return D5SelectAllState.Unknown;
                        }
                        why = "empty square " + Show(box);
                        return D5SelectAllState.Unchecked;
                    }
                }
                // Blue fill: the square with a light check or a light line.
                using (Mat markCandidates = new Mat(lightOnBlue, middle))
                {
                    Rect markBox = NonZeroBounds(markCandidates);
                    double blueFraction = (double)Cv2.CountNonZero(blueMiddle) / (middle.Width * middle.Height);
                    // A blue square needs at least 30% blue in its middle and a mark at least 2 px
                    // wide; anything else stays Unknown.
                    if (blueFraction < 0.3 || markBox.Width < 2)
                    {
                        why = "blue square " + Show(box) + " has no mark (blue " + blueFraction.ToString("F2") + ")";
                        return D5SelectAllState.Unknown;
                    }
                    // A mark at least three times as wide as tall is a line, meaning half checked;
                    // e.g. 9x3 is a line, 9x4 a check.
                    bool line = markBox.Height * 3 <= markBox.Width;
                    why = "blue square " + Show(box) + " mark " + markBox.Width + "x" + markBox.Height;
                    return line ? D5SelectAllState.PartiallyChecked : D5SelectAllState.Checked;
                }
            }
        }
        // The rightmost square-ish, checkbox-sized, vertically centred connected region in a
        // binary mask of the search area, in the coordinates of the image the area was cut from.
        private static Rect? RightmostSquare(Mat binary, Rect search, int labelHeight, int labelCenterY)
        {
            Point[][] contours; HierarchyIndex[] hierarchy;
            Cv2.FindContours(binary, out contours, out hierarchy, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
            Rect? best = null;
            foreach (var contour in contours)
            {
                Rect candidate = Cv2.BoundingRect(contour);
                candidate = new Rect(candidate.X + search.X, candidate.Y + search.Y, candidate.Width, candidate.Height);
                double aspect = (double)candidate.Width / candidate.Height;
                bool squarish = aspect >= 0.8 && aspect <= 1.25;
                // Squares must be at least 8 px and between 0.8 and 2 label heights plus 1 tall.
                bool sized = candidate.Height >= MinShapeHeight && candidate.Height >= labelHeight * 0.8 && candidate.Height <= labelHeight * 2.0 + 1;
                // The square's centre must lie within a quarter label height, and at least 2 px,
                // of the label's centre line.
                bool centred = Math.Abs(candidate.Y + candidate.Height / 2 - labelCenterY) <= Math.Max(2, labelHeight / 4);
                // Among qualifying squares the rightmost wins, being the one closest to the label.
                if (squarish && sized && centred && (!best.HasValue || candidate.X > best.Value.X))
                    best = candidate;
            }
            return best;
        }

        // HSV bands: the saturated blue of buttons and checked boxes, and near-white shapes.
        private static readonly Scalar BlueLow = new Scalar(100, 170, 170), BlueHigh = new Scalar(112, 255, 255);
        private static readonly Scalar WhiteLow = new Scalar(0, 0, 90), WhiteHigh = new Scalar(180, 80, 255);
        // The light text on a blue button.
        private static readonly Scalar ButtonTextLow = new Scalar(0, 0, 150), ButtonTextHigh = new Scalar(180, 200, 255);
        // The same, widened in saturation for the light mark inside a checkbox.
        private static readonly Scalar CheckMarkHigh = new Scalar(180, 230, 255);
        // Disabled buttons: a darker blue body and dimmer, less pure letters.
        private static readonly Scalar DimBlueLow = new Scalar(100, 170, 70);
        private static readonly Scalar DimButtonTextLow = new Scalar(0, 0, 60), DimButtonTextHigh = new Scalar(180, 165, 255);

        // A named template crop (the render_button_*.png / selectall_*.png PNGs).
        internal sealed class ShapeTemplate
        {
            public string Name;
            public Mat WhiteMap;
        }

        private sealed class Peak
        {
            public Rect Bounds;
            public double Score;
            public string Template;
            public double Scale;
        }
    }
}
