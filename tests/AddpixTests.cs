/*
 * Runs the built addpix.exe end to end on throwaway copies of the sample spreadsheet and image
 * folder, then opens the saved .ods as a zip and reads its content.xml to check the pictures it
 * holds. The constructor makes a fresh temp folder for each test instance and Dispose deletes it.
 * Run starts mono with the given arguments and points -ssh and -img at that copy unless the test
 * names others. Frames and Names list each draw:frame of the first sheet with its cell and sizes
 * in millimetres, EditContent rewrites content.xml to act out a hand edit, and JpegSize gives the
 * pixel sizes that the proportion checks compare against.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

//only one office may run at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

//each test runs the built addpix.exe under mono, as a user does, on its own copy of sample/
public class AddpixTests : IDisposable
{
    static readonly XNamespace table = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
    static readonly XNamespace draw = "urn:oasis:names:tc:opendocument:xmlns:drawing:1.0";
    static readonly XNamespace svg = "urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0";
    static readonly XNamespace style = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";

    /// <summary>
    /// A Guid in the name gives each test instance its own folder, because xUnit builds a new
    /// instance for every test.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "addpix-test-" + Guid.NewGuid().ToString("N"));
    readonly string ods, images;

    public AddpixTests()
    {
        // The sample folder's path comes from assembly metadata; Metadata throws
        // InvalidOperationException if that key is missing.
        string sample = Metadata("Sample");
        ods = Path.Combine(dir, "Sample_Items.ods");
        images = Path.Combine(dir, "Images");
        Directory.CreateDirectory(images);
        File.Copy(Path.Combine(sample, "Sample_Items.ods"), ods);
        foreach (string file in Directory.GetFiles(Path.Combine(sample, "Images")))
            File.Copy(file, Path.Combine(images, Path.GetFileName(file)));
    }

    /// <summary>
    /// The recursive delete also removes anything addpix wrote into the copy.
    /// </summary>
    public void Dispose() => Directory.Delete(dir, true);

    static string Metadata(string key) =>
        typeof(AddpixTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value;

    //stdout and stderr of one run on the copy, with the copy's file and folder unless args name others
    (string Out, string Err) Run(params string[] args)
    {
        // No shell is used, so "mono" must be found on the PATH.
        ProcessStartInfo info = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Metadata("AddpixExe"));
        foreach (string arg in args) info.ArgumentList.Add(arg);
        // The defaults go after the test's own arguments and are checked by exact match, so
        // Run("-del") gives mono addpix.exe -del -ssh <copy> -img <images>.
        if (!args.Contains("-ssh")) { info.ArgumentList.Add("-ssh"); info.ArgumentList.Add(ods); }
        if (!args.Contains("-img")) { info.ArgumentList.Add("-img"); info.ArgumentList.Add(images); }
        using Process process = Process.Start(info);
        // Stderr is drained asynchronously while stdout is read to the end, so neither pipe can
        // fill up and stall the child.
        var err = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        // The two-minute limit leaves room for the office to start and close.
        Assert.True(process.WaitForExit(120000), "addpix did not end");
        return (output, err.Result);
    }

    static XDocument Content(string file)
    {
        using ZipArchive zip = ZipFile.OpenRead(file);
        using Stream stream = zip.GetEntry("content.xml").Open();
        return XDocument.Load(stream);
    }

    /// <summary>
    /// Converts an ODF length attribute to millimetres: "1.5cm" gives 15 and "0.5in" gives 12.7. A
    /// missing attribute or another unit throws, because the regex then matches nothing and
    /// double.Parse gets an empty string.
    /// </summary>
    static double Mm(XElement element, XName name)
    {
        Match m = Regex.Match((string)element.Attribute(name), @"^([-\d.]+)(in|cm|mm)$");
        double value = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        return value * (m.Groups[2].Value == "in" ? 25.4 : m.Groups[2].Value == "cm" ? 10 : 1);
    }

    /// <summary>
    /// Col and Row count from 0; all lengths are in millimetres.
    /// </summary>
    record Frame(string Name, int Col, int Row, double X, double Y, double W, double H, double CellW, double CellH);

    //each draw:frame of the first sheet, with the cell that holds it and that cell's size in mm
    static List<Frame> Frames(string file)
    {
        XDocument doc = Content(file);
        // ToDictionary throws if two styles share a name.
        Dictionary<string, XElement> styles = doc.Descendants(style + "style").ToDictionary(s => (string)s.Attribute(style + "name"));
        XElement sheet = doc.Descendants(table + "table").First();
        List<double> widths = new List<double>();
        foreach (XElement col in sheet.Descendants(table + "table-column"))
            widths.AddRange(Enumerable.Repeat(Mm(styles[(string)col.Attribute(table + "style-name")].Elements().First(), style + "column-width"),
                (int?)col.Attribute(table + "number-columns-repeated") ?? 1));
        List<Frame> frames = new List<Frame>();
        int row = 0;
        foreach (XElement tr in sheet.Descendants(table + "table-row"))
        {
            double height = Mm(styles[(string)tr.Attribute(table + "style-name")].Elements().First(), style + "row-height");
            int col = 0;
            // Every child of the row, covered cells included, moves the column on, so col stays in
            // step with widths.
            foreach (XElement cell in tr.Elements())
            {
                foreach (XElement f in cell.Elements(draw + "frame"))
                    frames.Add(new Frame((string)f.Attribute(draw + "name"), col, row,
                        Mm(f, svg + "x"), Mm(f, svg + "y"), Mm(f, svg + "width"), Mm(f, svg + "height"), widths[col], height));
                // A cell repeated n times advances the column by n, but any frames it holds are
                // listed only once.
                col += (int?)cell.Attribute(table + "number-columns-repeated") ?? 1;
            }
            // Repeated rows advance the count the same way.
            row += (int?)tr.Attribute(table + "number-rows-repeated") ?? 1;
        }
        return frames;
    }

    /// <summary>
    /// Names are sorted so they compare directly with valid, which is kept in sorted order.
    /// </summary>
    static string[] Names(string file) => Frames(file).Select(f => f.Name).OrderBy(n => n).ToArray();

    /// <summary>
    /// The sample image files that addpix should accept, one picture each.
    /// </summary>
    static readonly string[] valid = { "md0001a", "md0001b", "md0002a", "md0003d" };

    //rewrites content.xml of a saved .ods, as a user's edit in LibreOffice would
    void EditContent(Func<string, string> edit)
    {
        using ZipArchive zip = ZipFile.Open(ods, ZipArchiveMode.Update);
        ZipArchiveEntry entry = zip.GetEntry("content.xml");
        string text;
        using (StreamReader reader = new StreamReader(entry.Open())) text = reader.ReadToEnd();
        // Replacing the entry rather than writing over it leaves none of the old bytes behind when
        // the edit makes the text shorter.
        entry.Delete();
        using StreamWriter writer = new StreamWriter(zip.CreateEntry("content.xml").Open());
        writer.Write(edit(text));
    }

    [Fact]
    public void SyncAddsAPictureForEachValidFileAndASecondRunChangesNothing()
    {
        var run = Run();
        Assert.Contains("<adding 4 new shapes>", run.Err);
        Assert.Contains("<saving>", run.Err);
        Assert.Equal(valid, Names(ods));
        Assert.EndsWith("Process terminated successfully", run.Out.TrimEnd());

        // A byte-for-byte match shows the second run did not rewrite the file at all.
        byte[] saved = File.ReadAllBytes(ods);
        run = Run();
        Assert.Contains("no shape images updated", run.Out);
        Assert.DoesNotContain("<saving>", run.Err);
        Assert.Equal(saved, File.ReadAllBytes(ods));
    }

    [Fact]
    public void DeleteRemovesEveryPicture()
    {
        Run();
        var run = Run("-del");
        Assert.Contains("<saving>", run.Err);
        Assert.Empty(Frames(ods));
        // A third run finds nothing left to delete and does not save.
        Assert.Contains("<no image shapes to delete>", Run("-del").Err);
    }

    [Fact]
    public void RefreshReinsertsThePicturesOfTheCurrentFilesInTheirCells()
    {
        Run();
        File.Delete(Path.Combine(images, "md0003d.jpg"));
        // The copy gives md0004b a real image; it must land in column K of the MD0004 row.
        File.Copy(Path.Combine(images, "md0001a.jpg"), Path.Combine(images, "md0004b.jpg"));
        Run("-rfr");
        var cells = Frames(ods).Select(f => (f.Name, f.Col, f.Row)).OrderBy(f => f.Name);
        //column J (9) for a, K for b; rows of MD0001, MD0002 and MD0004 counted from 0
        Assert.Equal(new[] { ("md0001a", 9, 1), ("md0001b", 10, 1), ("md0002a", 9, 2), ("md0004b", 10, 6) }, cells);
    }

    [Fact]
    public void ReadOnlyReportsTheWorkAndLeavesTheFileAsItWas()
    {
        // -ro still plans the inserts but must leave every byte of the file as it was.
        byte[] before = File.ReadAllBytes(ods);
        var run = Run("-ro");
        Assert.Contains("<adding 4 new shapes>", run.Err);
        Assert.Contains("<changes not saved>", run.Err);
        Assert.Equal(before, File.ReadAllBytes(ods));
    }

    [Fact]
    public void VerboseReportsRowsFilesShapesAndPictures()
    {
        string first = Run("-vrb").Out;
        Assert.Contains("spreadsheet row 2 (MD0001) read", first);
        Assert.Contains("image file name 'md0001a.jpg'", first);
        Assert.Matches(@"image 'md0001b' size \(2500,2500\)->\(\d+,\d+\) position", first);
        // The second run finds the pictures from the first, so it reports shapes it has read and
        // pictures it left unchanged.
        string second = Run("-vrb").Out;
        Assert.Contains("reading shape 0 'md0001a' from spreadsheet", second);
        Assert.Contains("image 'md0001b' unchanged", second);
    }

    [Fact]
    public void FileFolderAndSheetParametersNameWhatIsUsed()
    {
        string other = Path.Combine(dir, "Other.ods"), pictures = Path.Combine(dir, "Pictures");
        // Renaming the sheet to Items means the file only works when -snm names it.
        EditContent(text => text.Replace("table:name=\"Sheet1\"", "table:name=\"Items\""));
        File.Move(ods, other);
        Directory.Move(images, pictures);
        // The trailing separator on -img checks that a folder given that way is also accepted.
        Run("-ssh", other, "-img", pictures + Path.DirectorySeparatorChar, "-snm", "Items");
        Assert.Equal(valid, Names(other));

        Assert.Contains("Sheet name 'NoSuchSheet' not found.  Exiting.", Run("-ssh", other, "-img", pictures, "-snm", "NoSuchSheet").Out);
        Assert.EndsWith("Process terminated successfully", Run("-ssh", other, "-img", pictures, "-snm", "Items").Out.TrimEnd());
    }

    [Theory]
    [InlineData("", "-xyz")]
    [InlineData("", "-del", "-rfr")]
    [InlineData("File /no/such.ods does not exist", "-ssh", "/no/such.ods")]
    [InlineData("Folder /no/such/ does not exist", "-img", "/no/such")]
    public void BadParametersShowTheReasonAndTheHelpAndOpenNothing(string reason, params string[] args)
    {
        var run = Run(args);
        Assert.Contains(reason, run.Out);
        Assert.Contains("To execute: ADDPIX pars", run.Err);
        Assert.DoesNotContain("<opening", run.Err);
    }

    [Fact]
    public void RejectedFileNamesAndRepeatedItemNumbersAreReported()
    {
        // The sample holds a repeated item number and several badly named files, and none of them
        // may produce a picture.
        string output = Run().Out;
        Assert.Contains("duplicate item number 'MD0002' in row 6 (original in row 3)", output);
        Assert.Contains("image file 'md002a.jpg' has an invalid length of 10 characters", output);
        Assert.Contains("image file 'mx0002a.jpg' has an invalid name format", output);
        Assert.Contains("1 out-of-range image file column code", output);
        Assert.Contains("image file 'md0009a.jpg' belongs in a spreadsheet row that isn't defined", output);
        Assert.Equal(valid, Names(ods));
    }

    [Fact]
    public void APictureWhoseFileIsGoneIsRemoved()
    {
        Run();
        File.Delete(Path.Combine(images, "md0001b.jpg"));
        Assert.Contains("1 shape removed", Run().Out);
        Assert.Equal(new[] { "md0001a", "md0002a", "md0003d" }, Names(ods));
    }

    [Fact]
    public void AWronglyNamedShapeIsRenamedAndADuplicateDeleted()
    {
        Run();
        EditContent(text =>
        {
            // The non-greedy match takes the whole md0002a frame, which is then written twice in a
            // row; md0001b is renamed so addpix finds a name that does not fit its cell.
            string frame = Regex.Match(text, "<draw:frame[^>]*draw:name=\"md0002a\".*?</draw:frame>").Value;
            return text.Replace(frame, frame + frame).Replace("draw:name=\"md0001b\"", "draw:name=\"wrong\"");
        });
        string output = Run().Out;
        Assert.Contains("wrong shape name for shape at K2", output);
        Assert.Contains("duplicate shape named 'md0002a'", output);
        Assert.Contains("shape 'md0002a' deleted", output);
        Assert.Contains("  1 shape image updated", output);
        Assert.Equal(valid, Names(ods));
    }

    [Fact]
    public void APictureOutsideColumnsJToMIsRemovedAndItsFileAddedAgainInItsCell()
    {
        Run();
        EditContent(text =>
        {
            //the picture of J2 moves into the empty cell I2
            Match m = Regex.Match(text, "<table:table-cell/><table:table-cell>(<draw:frame[^>]*draw:name=\"md0001a\".*?</draw:frame>)</table:table-cell>");
            return text.Replace(m.Value, "<table:table-cell>" + m.Groups[1].Value + "</table:table-cell><table:table-cell/>");
        });
        string output = Run().Out;
        Assert.Contains("wrong shape name for shape at I2", output);
        Assert.Contains("1 shape removed", output);
        Frame f = Frames(ods).Single(frame => frame.Name == "md0001a");
        // After the run the picture is back in J2 (column 9, row 1) and fills its cell on one
        // axis.
        Assert.Equal((9, 1), (f.Col, f.Row));
        Assert.True(Math.Abs(f.W - f.CellW) < 0.1 || Math.Abs(f.H - f.CellH) < 0.1, "md0001a fills neither axis");
    }

    //pixel width and height from a JPEG's start-of-frame segment
    static (int W, int H) JpegSize(string file)
    {
        byte[] b = File.ReadAllBytes(file);
        int i = 2;
        while (b[i + 1] < 0xC0 || b[i + 1] > 0xC2) i += 2 + (b[i + 2] << 8 | b[i + 3]);
        return (b[i + 7] << 8 | b[i + 8], b[i + 5] << 8 | b[i + 6]);
    }

    [Fact]
    public void EachPictureKeepsItsProportionsFillsItsCellOnOneAxisAndIsCentred()
    {
        Run();
        foreach (Frame f in Frames(ods))
        {
            var (w, h) = JpegSize(Path.Combine(images, f.Name + ".jpg"));
            // The width-to-height ratio in millimetres must match the pixel ratio to within 0.01.
            Assert.Equal((double)w / h, f.W / f.H, 0.01);
            Assert.True(Math.Abs(f.W - f.CellW) < 0.1 || Math.Abs(f.H - f.CellH) < 0.1, f.Name + " fills neither axis");
            // Centring means the offset is half the spare room: a 30 mm picture in a 40 mm cell
            // sits at x = 5.
            Assert.Equal((f.CellW - f.W) / 2, f.X, 0.1);
            Assert.Equal((f.CellH - f.H) / 2, f.Y, 0.1);
        }
    }
}
