// Stand-in for the D5 Render renderer: a Mono console program, so its process is named "d5".
// It shows no window and does nothing but stay running until it is ended.
using System.Threading;

static class D5
{
    static void Main(string[] args)
    {
        RendererProcessName.Become("d5", args);
        Thread.Sleep(Timeout.Infinite);
    }
}
