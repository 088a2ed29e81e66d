using CydaRex;

// Usage: CydaRex.Example <input.indd> [outputDirectory]
// The output directory defaults to the input file's folder; the library writes <base>.idml there.
if (args.Length < 1)
{
    Console.Error.WriteLine("Usage: CydaRex.Example <input.indd> [outputDirectory]");
    return 2;
}

var input = Path.GetFullPath(args[0]);
var outputDirectory = Path.GetFullPath(args.Length > 1 ? args[1] : Path.GetDirectoryName(input)!);

var result = new TalveviaIdReader().ConvertInDesignFile(input, outputDirectory, Guid.NewGuid().ToString());
Console.WriteLine($"Result code: {result}");
if (result == 0)
    Console.WriteLine($"Output: {Path.Combine(outputDirectory, Path.GetFileNameWithoutExtension(input) + ".idml")}");
return result == 0 ? 0 : 1;
