using System;

namespace AutoVantage
{
    // What the D5 3.x web UI shows of the scene.
    internal enum D5WebSceneState
    {
        NotRecognized,
        Loading,
        NotReady,
        Ready
    }

    // The result of one attempt to close D5's update dialog.
    internal enum D5UpdateDialogState
    {
        NotFound,
        StillOpen,
        Closed
    }

    // Size and write time of one video file in the output folder.
    internal sealed class D5VideoFileState
    {
        public long Length;
        public DateTime LastWriteTimeUtc;
    }
}
