// Stand-in for the Chaos Vantage renderer: a Mono console program, so its process is named
// "vantage". It waits the given delay, then "renders": it writes the given number of PNG images
// into the output folder, one a second, and exits.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;

static class Vantage
{
    static int Main(string[] args)
    {
        RendererProcessName.Become("vantage", args);
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: vantage.exe <output folder> <count> <delay seconds>");
            return 2;
        }
        string folder = args[0];
        int count = int.Parse(args[1]);
        Thread.Sleep(TimeSpan.FromSeconds(double.Parse(args[2])));
        Directory.CreateDirectory(folder);
        for (int i = 1; i <= count; i++)
        {
            using (var image = new Bitmap(64, 36))
            {
                using (var graphics = Graphics.FromImage(image))
                    graphics.Clear(Color.FromArgb(40 * i % 256, 90, 160));
                image.Save(Path.Combine(folder, "frame_" + i.ToString("D4") + ".png"), ImageFormat.Png);
            }
            Console.WriteLine("vantage: wrote image " + i + " / " + count);
            Thread.Sleep(1000);
        }
        return 0;
    }
}
