// Stitches a folder of tile images into one montage with the library's default wiring:
//   StitchTiles <tile folder> <overlap x> <overlap y> <montage.pgm>
// Tiles are 8-bit greyscale binary PGM files named tile_r<row>_c<column>.pgm (rows and columns from 0).
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging.Abstractions;
using Rendario.Imaging;
using Rendario.Stitching.Algorithms;
using Rendario.Stitching.Algorithms.Alignment;
using Rendario.Stitching.Algorithms.Alignment.Factories;
using Rendario.Stitching.Algorithms.Blending;
using Rendario.Stitching.Algorithms.Blending.Factories;
using Rendario.Stitching.Algorithms.Positioning;
using Rendario.Stitching.Algorithms.Positioning.Factories;
using Rendario.Stitching.Types;

// Both overlaps are parsed with the invariant culture, so "0.1" means a tenth in every locale. A
// wrong argument count or an overlap that does not parse ends the run with exit code 1.
if (args.Length != 4 || !double.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double overlapX)
    || !double.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double overlapY))
{
    return Fail(1, "usage: StitchTiles <tile folder> <overlap x> <overlap y> <montage.pgm>");
}
if (!Directory.Exists(args[0]))
{
    return Fail(2, $"tile folder '{args[0]}' not found");
}
// The file pattern only pre-selects; the regex then rejects names such as tile_rA_c1.pgm and takes
// the row and column from its two digit groups, so tile_r2_c10.pgm becomes row 2, column 10.
var tileFiles = Directory.GetFiles(args[0], "tile_r*_c*.pgm")
    .Select(path => (path, match: Regex.Match(Path.GetFileName(path), @"^tile_r(\d+)_c(\d+)\.pgm$")))
    .Where(file => file.match.Success)
    .Select(file => (file.path, row: int.Parse(file.match.Groups[1].Value), column: int.Parse(file.match.Groups[2].Value)))
    .ToList();
if (tileFiles.Count == 0)
{
    return Fail(3, $"no tiles named tile_r<row>_c<column>.pgm in '{args[0]}'");
}

var tiles = new System.Collections.Generic.List<Tile>();
foreach (var (path, row, column) in tileFiles)
{
    try
    {
        // A file that is not a valid P5 image makes ReadPgm throw InvalidDataException. That
        // exception is caught below together with I/O and access errors, and the run ends with
        // exit code 4.
        tiles.Add(new Tile(row, column, ReadPgm(path)));
    }
    catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
    {
        return Fail(4, $"cannot read '{path}': {e.Message}");
    }
}
// The grid size is the largest index plus one, so tiles in rows 0 to 2 give 3 rows. The first
// tile's image size is passed as the tile size.
var tileSet = new TileSet(tiles.Max(t => t.Row) + 1, tiles.Max(t => t.Column) + 1, tiles[0].ImageSize, overlapX, overlapY);
tiles.ForEach(tileSet.Tiles.Add);

var validators = new BorderOverlapAlignerValidatorFactory(
    new ScoreAutoThresholdValidatorFactory(NullLogger<ScoreAutoThresholdValidator>.Instance),
    new LocalRegistrationConflictValidatorFactory(NullLogger<LocalRegistrationConflictValidator>.Instance),
    new ShiftSanityValidatorFactory(NullLogger<ShiftSanityValidator>.Instance),
    NullLogger<BorderOverlapAlignerValidator>.Instance);
// The tile set and the three algorithms are assigned to the manager before AlignTiles is called.
StitchManager manager = new StitchManagerFactory(
    new InitialPositionCalculatorFactory(NullLogger<InitialPositionCalculator>.Instance), NullLogger<StitchManager>.Instance).Create();
manager.TileSet = tileSet;
manager.Registration = new BorderOverlapAlignerFactory(validators, NullLogger<BorderOverlapAligner>.Instance).Create(tileSet, new TileImageFactory());
manager.Optimizer = new MultiPassPositionCalculatorFactory(NullLogger<MultiPassPositionCalculator>.Instance).Create();
manager.Stitching = new SimpleBlenderFactory(
    new BrightnessNormalizerFactory(NullLogger<BrightnessNormalizer>.Instance), NullLogger<SimpleBlender>.Instance).Create(null);

manager.AlignTiles();
Console.WriteLine(manager.StatusMessage);
// The state is checked after each of the two steps, and each step fails with its own exit code: 5
// for alignment, 6 for stitching.
if (manager.State == StitchManagerState.Error)
{
    return Fail(5, "alignment failed");
}
foreach (TileRegistration registration in manager.TileRegistrations)
{
    Console.WriteLine($"registration {registration.ReferenceTile} -> {registration.Tile}: offset ({registration.RelativePosition.X}, {registration.RelativePosition.Y}), score {registration.Score:0.000}, {(registration.IsValid ? "valid" : "invalid")}");
}
foreach (Tile tile in tileSet.Tiles)
{
    // A position that is not valid is printed as estimated; SetToCalculated marks fallback
    // estimates this way.
    Console.WriteLine($"tile {tile.TileKey} at ({tile.Position.X}, {tile.Position.Y}){(tile.PositioningDetails.IsValidPosition ? "" : " (estimated)")}");
}

manager.StitchTiles();
Console.WriteLine(manager.StatusMessage);
if (manager.State == StitchManagerState.Error)
{
    return Fail(6, "stitching failed");
}
// Copies the whole montage into one image, which is disposed once it has been written.
using (RawImage montage = manager.Montage.GetImageData(new Rectangle(0, 0, manager.Montage.Width, manager.Montage.Height)))
{
    WritePgm(args[3], montage);
}
Console.WriteLine($"montage {manager.Montage.Width}x{manager.Montage.Height} written to {args[3]}");
return 0;

static int Fail(int code, string message)
{
    Console.Error.WriteLine(message);
    return code;
}

static RawImage ReadPgm(string path)
{
    byte[] data = File.ReadAllBytes(path);
    int position = 0;
    string Token()
    {
        // Skips whitespace, and also each '#' comment up to its newline, so comments may appear
        // between header fields.
        while (position < data.Length && (char.IsWhiteSpace((char)data[position]) || data[position] == '#'))
        {
            if (data[position] == '#') while (position < data.Length && data[position] != '\n') position++;
            else position++;
        }
        int start = position;
        while (position < data.Length && !char.IsWhiteSpace((char)data[position])) position++;
        return System.Text.Encoding.ASCII.GetString(data, start, position - start);
    }
    // Reads four header fields in order: the magic number P5, the width, the height and the
    // maximum grey value. Afterwards, position points at the single whitespace byte after the
    // maximum value, so the pixels start at position + 1.
    if (Token() != "P5" || !int.TryParse(Token(), out int width) || !int.TryParse(Token(), out int height)
        || !int.TryParse(Token(), out int maxValue) || maxValue > 255 || width <= 0 || height <= 0 || data.Length - (position + 1) < width * height)
    {
        throw new InvalidDataException("not an 8-bit binary (P5) PGM image");
    }
    var image = new RawImage(width, height, RawImage.Encoding.UNSIGNED, 8, RawImage.Access.READWRITE);
    var pixels = image.GetWriteAccess<byte>();
    for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
            pixels[y, x] = data[position + 1 + y * width + x];
    return image;
}

static void WritePgm(string path, RawImage image)
{
    int width = image.Descriptor.Width, height = image.Descriptor.Height;
    var pixels = image.GetReadAccess<byte>();
    using var file = File.Create(path);
    // The maximum value is always written as 255, whatever the header of the source tiles said.
    byte[] header = System.Text.Encoding.ASCII.GetBytes($"P5\n{width} {height}\n255\n");
    file.Write(header, 0, header.Length);
    for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
            file.WriteByte(pixels[y, x]);
}
