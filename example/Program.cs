// The library's start: runs the jobs of the four folders on the input it is given.
using System.Globalization;
using Galdetix.Ns1.Dodl2Dl5;
using MiriLia.NsUtility;

var culture = CultureInfo.InvariantCulture;
if (args.Length == 0)
{
    Console.WriteLine("commands: pattern <index> | bytes <value>");
    return 1;
}
switch (args[0])
{
    case "pattern":
        Console.WriteLine(PatternGenerator.NextPattern(int.Parse(args[1], culture)));
        break;
    case "bytes":
        var buffer = new byte[2];
        Utility.Set2ByteValue(double.Parse(args[1], culture), buffer, 0);
        Console.WriteLine(Convert.ToHexString(buffer));
        break;
    default:
        Console.WriteLine($"unknown command {args[0]}");
        return 1;
}
return 0;
