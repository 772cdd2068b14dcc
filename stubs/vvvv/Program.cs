// Stand-in for the vvvv host (see Patch.cs): loads the plugin assembly of a part, named as the
// argument, and runs its nodes as a patch driven by standard input:
//   Node.Pin value   sets slice 0 of an input
//   frame N          evaluates every node N times (1 when left out) at about 60 frames a second,
//                    then prints every output as "Node.Pin = value"
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using VVVV.Hosting;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: vvvv <path of a part's assembly>");
    return 2;
}

Patch patch = new Patch(Assembly.LoadFrom(Path.GetFullPath(args[0])));
string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Trim().Split(' ', 2);
    if (words[0] == "frame")
    {
        int frames = 1;
        if (words.Length > 1 && !int.TryParse(words[1], out frames))
        {
            Console.WriteLine("Not a frame count: " + words[1]);
            continue;
        }
        for (int frame = 0; frame < frames; frame++)
        {
            Thread.Sleep(1000 / 60);
            foreach (string error in patch.Evaluate())
            {
                Console.WriteLine(error);
            }
        }
        foreach (string output in patch.Outputs())
        {
            Console.WriteLine(output);
        }
    }
    else if (words[0] != "")
    {
        string error = patch.Set(words[0], words.Length > 1 ? words[1] : "");
        if (error != null)
        {
            Console.WriteLine(error);
        }
    }
}
return 0;
