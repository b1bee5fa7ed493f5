using OpenCvSharp;

namespace AutoVantage
{
    // One shape found in a D5 screenshot, in the coordinates of the captured image.
    internal sealed class D5ImageDetection
    {
        public Rect Bounds;
        public Point Center;
        public double Score;
        public string Template;
        public string Note;
    }

    // What earlier searches learned about the D5 window: its UI scale, where and at what scale
    // the All label was last found, with which template, and the language of the UI.
    internal sealed class D5ImageHints
    {
        public double? UiScale;
        public Rect? LastLabel;
        public double LastLabelScale;
        public string LastLabelTemplate;
        public string Language;
    }
}
