// Stand-in for the game folder: a tool that writes an invented game folder (no data of the
// original game) into the directory given as its argument.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: GameFolder <target dir>");
    return 1;
}
OpenSWR.Stubs.GameFolder.GameFolderWriter.Write(args[0]);
return 0;
