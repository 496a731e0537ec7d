using System;

using System.Collections.Generic;
using System.IO;
using System.Threading;

using System.Diagnostics;

//for LIBREOFFICE
using unoidl.com.sun.star.table;
using unoidl.com.sun.star.sheet;
using unoidl.com.sun.star.container;
using unoidl.com.sun.star.text;

using unoidl.com.sun.star.frame;

using unoidl.com.sun.star.beans;
using unoidl.com.sun.star.lang;
using unoidl.com.sun.star.uno;
using unoidl.com.sun.star.drawing;
using unoidl.com.sun.star.awt;
using unoidl.com.sun.star.util;
using uno;
using uno.util;

using unoidl.com.sun.star.graphic;

class Addpix //add images to a LibreOffice Calc spreadsheet
{
    //data in a row in the spreadsheet
    public class Item
    {

        public int nrow;

        public string pqitem;
        public string pqbox;
        public string pqdesc;
        public string pqJRC;
        public string pqECH;
        public string pqJCC;
        public string pqval;
        public string pqebay;
        public string pqpic1;
        public string pqpic2;
        public string pqpic3;
        public string pqpic4;

    }

    //data in an image on the spreadsheet
    public class Img
    {
        public XShape XS;

        public int nrow;
        public int ncol;

        public string pqnam;

        public Size Szs = new Size(0, 0);
        public Point Pts = new Point(0, 0);

        public Size Szg = new Size(0, 0);

        public Size Szc = new Size(0, 0);
        public Point Ptc = new Point(0, 0);

        public Size Szn = new Size(0, 0);
        public Point Ptn = new Point(0, 0);

        public bool lfile = false;
        public bool lshap = false;

    }

    [STAThread]
    static void Main(string[] ppqargs)
    {

        //defaults

        string spreadsheetFile = @"C:\ods-addpix\Sample_Items.ods";
        string folderPath = @"C:\ods-addpix\Images\";
        string dataSheet = "Sheet1";

        //no parameter is required

        bool lexe = true; //executable can run
        bool lclr = false; //clear pictures
        bool lrfr = false; //clear and then refresh pictures
        bool lvrb = false; //verbose
        bool lread = false; //read-only

        //handle parameters

        for (int npar = 0; npar < ppqargs.Length; ++npar)
        {
            string partyp = ppqargs[npar].ToLower();
            if (partyp == "-del")
            {
                lclr = true;
                continue;
            }

            if (partyp == "-rfr")
            {
                lrfr = true;
                continue;
            }

            if (partyp == "-vrb")
            {
                lvrb = true;
                continue;
            }

            if (partyp == "-ro")
            {
                lread = true;
                continue;
            }


            //a parameter that requires text after it

            if (partyp == "-ssh" && npar + 1 < ppqargs.Length)
            {
                spreadsheetFile = ppqargs[npar + 1];
                ++npar;
                continue;
            }

            if (partyp == "-img" && npar + 1 < ppqargs.Length)
            {

                // Any trailing separators are trimmed and exactly one is added back, so file
                // paths can be built as folderPath + name whether or not the user typed the
                // separator.
                folderPath = ppqargs[npar + 1].TrimEnd(Path.DirectorySeparatorChar);
                folderPath = folderPath + Path.DirectorySeparatorChar;
                ++npar;
                continue;
            }

            if (partyp == "-snm" && npar + 1 < ppqargs.Length)
            {
                dataSheet = ppqargs[npar + 1];
                ++npar;
                continue;
            }


            //invalid parameter

            lexe = false;

        }

        // -del and -rfr both clear the shapes but then do opposite things, so asking for both
        // counts as invalid input and shows the help text.
        if (lclr && lrfr) lexe = false;

        if (!System.IO.File.Exists(spreadsheetFile))
        {
            Console.WriteLine();
            Console.WriteLine("File " + spreadsheetFile + " does not exist");
            lexe = false;
        }

        if (!System.IO.Directory.Exists(folderPath))
        {
            Console.WriteLine();
            Console.WriteLine("Folder " + folderPath + " does not exist");
            lexe = false;
        }

        //report executable date for execution log

        string myfile = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
        System.DateTime myDate = System.IO.File.GetLastWriteTime(myfile);
        Console.Error.WriteLine();
        Console.Error.WriteLine("ADDPIX - add images to spreadsheet - " + myDate.ToString("MM/dd/yyyy"));
        Console.Error.WriteLine();

        //issue a message for the help and stop

        if (!lexe)
        {
            Console.Error.WriteLine("To execute: ADDPIX pars");
            Console.Error.WriteLine("   where 'pars' is one or more optional parameters from the following list:");
            Console.Error.WriteLine();
            Console.Error.WriteLine("   -del  delete all images from spreadsheet");
            Console.Error.WriteLine("   -rfr  refresh all images in spreadsheet");
            Console.Error.WriteLine("         (delete all spreadsheet images and reinsert them from image files)");
            Console.Error.WriteLine("   -vrb  verbose output");
            Console.Error.WriteLine("   -ro   read only (no changes made)");
            Console.Error.WriteLine("   -ssh  path to spreadsheet file");
            Console.Error.WriteLine("   -img  path to image file folder");
            Console.Error.WriteLine("   -snm  spreadsheet sheet name");
            Console.Error.WriteLine();
            Console.Error.WriteLine("   Notes:");
            Console.Error.WriteLine("     -ssh, -img, and -snm require another following parameter specifying the text");
            Console.Error.WriteLine();
            Console.Error.WriteLine("     -del and -rfr cannot be used together");
            Console.Error.WriteLine();
            Console.Error.WriteLine("   Defaults:");
            Console.Error.WriteLine("     -ssh  " + spreadsheetFile);
            Console.Error.WriteLine("     -img  " + folderPath);
            Console.Error.WriteLine("     -snm  " + dataSheet);
            return;
        }


        //initialize in a modified version of basedefsLIBRE 

        bool lfile;
        bool lupdt = false; //set to true when spreadsheet changed and needs saving

        XComponentContext xLocalContext = uno.util.Bootstrap.bootstrap();
        XMultiComponentFactory xMultiComponentFactory = xLocalContext.getServiceManager();
        XMultiServiceFactory xMultiServiceFactory = (XMultiServiceFactory)xLocalContext.getServiceManager();
        XComponentLoader xComponentLoader = (XComponentLoader)xMultiServiceFactory.createInstance("com.sun.star.frame.Desktop");

        Console.Error.WriteLine("<opening " + spreadsheetFile + ">");

        PropertyValue[] aLoadProps = new PropertyValue[2];

        aLoadProps[0] = new PropertyValue();
        aLoadProps[0].Name = "Hidden";
        aLoadProps[0].Value = new Any(true);
        aLoadProps[1] = new PropertyValue();
        aLoadProps[1].Name = "ReadOnly";
        // In read-only mode the document is opened read-only, so any changes made in memory are
        // never stored.
        if (lread) aLoadProps[1].Value = new Any(true); else aLoadProps[1].Value = new Any(false);

        string urlString = "file:///" + spreadsheetFile.Replace("\\","/");

        XComponent xSpreadsheetComponent = xComponentLoader.loadComponentFromURL(urlString, "_blank", 0, aLoadProps);

        //load the spreadsheet

        XMultiServiceFactory xSpreadsheetServicesFactory = (XMultiServiceFactory)xSpreadsheetComponent;

        //retrieve the sheets from the loaded component (document)

        XSpreadsheets xSpreadsheetSheets = ((XSpreadsheetDocument)xSpreadsheetComponent).getSheets();

        //name for desired sheet was set above

        XNameAccess xSheetsNA = (XNameAccess)xSpreadsheetSheets;

        //unwrap an sheet object from its container wrapper

        XSpreadsheet xDataSheet = null;
        try
        {
            xDataSheet = (XSpreadsheet)xSheetsNA.getByName(dataSheet).Value;
        }
        catch (unoidl.com.sun.star.container.NoSuchElementException)
        {
            Console.WriteLine("Sheet name '" + dataSheet + "' not found.  Exiting.");
            return;
        }

        //establish the limits of the used area of the sheet

        XSheetCellRange xDataRange = xDataSheet;
        XSheetCellCursor xCursor = xDataSheet.createCursor();
        ((XUsedAreaCursor)xCursor).gotoEndOfUsedArea(true);   //move to the end of the data block,
        XCellRangeAddressable xAddressable = (XCellRangeAddressable)xCursor;
        CellRangeAddress Addr = xAddressable.getRangeAddress();
        int nrowData = Addr.EndRow;

        //read item rows into List pqitms
        Console.Error.WriteLine("<reading spreadsheet rows>");

        List<Item> pqitms = new List<Item>();
        // r is the one-based sheet row and data starts at row 2 below the header. nrow stores r -
        // 1, so sheet row 2 becomes index 1, matching the zero-based rows that UNO cell addresses
        // use.
        for (int r = 2; r <= nrowData + 2; ++r) //columns A through L in each row
        {
            Item pqitm = new Item();
            pqitm.nrow = r - 1; //zero origin

            //get the cell addresses

            string CellRangeName = "A" + r;
            XCell cellA = (XCell)xDataRange.getCellRangeByName(CellRangeName);
            XTextRange xTextRangepq = (XTextRange)cellA;
            string pqvals = xTextRangepq.getString();

            //if the item number is blank, then this is a blank row - ignore it

            if (pqvals == "") continue;

            //get all of the row's text data fields

            pqitm.pqitem = pqvals.ToUpper();

            CellRangeName = "B" + r;
            cellA = (XCell)xDataRange.getCellRangeByName(CellRangeName);
            xTextRangepq = (XTextRange)cellA;
            pqitm.pqbox = xTextRangepq.getString();

            //if the description field is blank, skip the row

            CellRangeName = "C" + r;
            cellA = (XCell)xDataRange.getCellRangeByName(CellRangeName);
            xTextRangepq = (XTextRange)cellA;
            pqitm.pqdesc = xTextRangepq.getString();
            if (pqitm.pqdesc == "") continue;

            //get the rest

            CellRangeName = "D" + r;
            cellA = (XCell)xDataRange.getCellRangeByName(CellRangeName);
            xTextRangepq = (XTextRange)cellA;
            pqitm.pqJRC = xTextRangepq.getString();

            CellRangeName = "E" + r;
            cellA = (XCell)xDataRange.getCellRangeByName(CellRangeName);
            xTextRangepq = (XTextRange)cellA;
            pqitm.pqECH = xTextRangepq.getString();

            CellRangeName = "F" + r;
            cellA = (XCell)xDataRange.getCellRangeByName(CellRangeName);
            xTextRangepq = (XTextRange)cellA;
            pqitm.pqJCC = xTextRangepq.getString();

            CellRangeName = "G" + r;
            cellA = (XCell)xDataRange.getCellRangeByName(CellRangeName);
            xTextRangepq = (XTextRange)cellA;
            pqitm.pqval = xTextRangepq.getString();

            CellRangeName = "H" + r;
            cellA = (XCell)xDataRange.getCellRangeByName(CellRangeName);
            xTextRangepq = (XTextRange)cellA;
            pqitm.pqebay = xTextRangepq.getString();

            CellRangeName = "I" + r;
            cellA = (XCell)xDataRange.getCellRangeByName(CellRangeName);
            xTextRangepq = (XTextRange)cellA;
            pqitm.pqpic1 = xTextRangepq.getString();

            CellRangeName = "J" + r;
            cellA = (XCell)xDataRange.getCellRangeByName(CellRangeName);
            xTextRangepq = (XTextRange)cellA;
            pqitm.pqpic2 = xTextRangepq.getString();

            CellRangeName = "K" + r;
            cellA = (XCell)xDataRange.getCellRangeByName(CellRangeName);
            xTextRangepq = (XTextRange)cellA;
            pqitm.pqpic3 = xTextRangepq.getString();

            CellRangeName = "L" + r;
            cellA = (XCell)xDataRange.getCellRangeByName(CellRangeName);
            xTextRangepq = (XTextRange)cellA;
            pqitm.pqpic4 = xTextRangepq.getString();

            //done unpacking this row from the spreadsheet

            //mention it, if verbose

            if (lvrb) Console.WriteLine("    spreadsheet row " + (pqitm.nrow + 1) + " (" + pqitm.pqitem + ") read");

            //skip if this is a duplicate item number

            bool ldups = false;
            // The first row with a given item number wins. Later rows with the same number are
            // reported and left out of pqitms.
            foreach (Item pqitm2 in pqitms)
                if (pqitm.pqitem == pqitm2.pqitem)
                {
                    ldups = true;
                    Console.WriteLine("  duplicate item number '" + pqitm.pqitem + "' in row " + r + " (original in row " + (pqitm2.nrow + 1) + ") - skipped - delete it manually");
                    break;
                }
            if (ldups) continue;

            pqitms.Add(pqitm);
        }

        Console.WriteLine("  " + pqitms.Count + " spreadsheet rows found");

        //read image files into pqfils
        Console.Error.WriteLine("<read and process image files from " + folderPath + ">");

        DirectoryInfo dinf = new DirectoryInfo(folderPath);
        FileInfo[] Files = dinf.GetFiles("*.*", SearchOption.TopDirectoryOnly);

        //turn into List

        List<string> pqfils = new List<string>();
        foreach (FileInfo finfo in Files) pqfils.Add(finfo.Name);

        //verbose: report file list

        if (lvrb)
            foreach (FileInfo finfo in Files)
                Console.WriteLine("    image file name '" + finfo.Name + "'");

        pqfils.Sort();

        Console.WriteLine("  " + pqfils.Count + " image file names found");

        //delete items that don't match required pattern

        List<string> pqfilx = new List<string>();
        int nout = 0;
        for (int k = 0; k < pqfils.Count; ++k)
        {
            string pqfilk = pqfils[k];
            // A valid name is "md", four digits, one column letter and ".jpg", which is exactly 11
            // characters, for example "md0123a.jpg". The index checks below rely on this length.
            if (pqfilk.Length != 11)
            {
                Console.WriteLine("  image file '" + pqfilk + "' has an invalid length of " +
                    pqfilk.Length + " characters");
                pqfilx.Add(pqfilk);
                continue;
            }

            //the name must be "md", four digits 0-9, a column code and ".jpg"

            lfile = true;

            if (pqfilk[0] != 'm') lfile = false;
            if (pqfilk[1] != 'd') lfile = false;

            for (int j = 2; j <= 5; ++j)
                if (pqfilk[j] < '0' || pqfilk[j] > '9') lfile = false;

            if (pqfilk[7] != '.') lfile = false;
            if (pqfilk[8] != 'j') lfile = false;
            if (pqfilk[9] != 'p') lfile = false;
            if (pqfilk[10] != 'g') lfile = false;

            if (!lfile)
            {
                Console.WriteLine("  image file '" + pqfilk + "' has an invalid name format");
                pqfilx.Add(pqfilk);
                continue;
            }

            //check that the character before the dot is a .. d

            if (pqfilk[6] < 'a' || pqfilk[6] > 'd')
            {
                ++nout;
                if (lvrb) Console.WriteLine("  image file '" + pqfilk + "' has out-of-range image column code of '" + pqfilk.Substring(6, 1) + "'");
                pqfilx.Add(pqfilk);
                continue;
            }

            //check that the image can be fit into the item list - assumes the list will be updated

            int nx = -1;
            foreach (Item pqitm in pqitms)
                if (pqitm.pqitem.ToLower() == pqfilk.Substring(0, 6).ToLower()) //images and items both forced to lower case until the end
                {
                    nx = pqitm.nrow;
                    break;
                }

            if (nx < 0)
            {
                Console.WriteLine("  image file '" + pqfilk + "' belongs in a spreadsheet row that isn't defined");
                pqfilx.Add(pqfilk);
                continue;
            }

            // Only the first seven characters are kept, dropping ".jpg", so "md0123b.jpg" becomes
            // "md0123b". That is the same form as the shape names, which lets Contains and ==
            // compare them directly.
            pqfils[k] = pqfilk.Remove(7);
        }

        if (nout == 1) Console.WriteLine("  1 out-of-range image file column code");
        if (nout > 1) Console.WriteLine("  " + nout + " out-of-range image file column codes");

        //delete the invalid list items from the list

        foreach (string pqfilx2 in pqfilx) pqfils.Remove(pqfilx2);

        Console.WriteLine("  " + pqfils.Count + " valid image file names");

        XDrawPageSupplier xspdp = (XDrawPageSupplier)xDataSheet;
        XDrawPage xDrawPage = xspdp.getDrawPage();
        if (xDrawPage is null)
        {
            Console.WriteLine("XDP is null.  Exiting.");
            return;
        }

        //Get the page’s XShapes container and query its XIndexAccess.
        XShapes xShapes = (XShapes)xDrawPage;

        if (lclr || lrfr)
        {
            //delete all existing images - this makes sure that some are not left stranded on top of others

            int nshap = xShapes.getCount();
            if (nshap == 0) Console.Error.WriteLine("<no image shapes to delete>");
            if (nshap == 1) Console.Error.WriteLine("<deleting 1 image shapes>");
            if (nshap > 1) Console.Error.WriteLine("<deleting " + nshap + " image shapes>");

            // Removal re-indexes the remaining shapes, so the loop always takes index zero until
            // the count reaches zero instead of walking a rising index.
            while (xShapes.getCount() > 0)
            {
                //always delete index zero

                XShape Imgj = (XShape)xShapes.getByIndex(0).Value;
                if (lvrb)
                    Console.WriteLine("    deleting image shape " +
                        (nshap - xShapes.getCount()) + " '" + ((XNamed)Imgj).getName() + "'");
                xShapes.remove(Imgj);
            }

            Console.WriteLine("  " + nshap + " image shapes deleted");

            //mark that the spreadsheet has changed

            if (lclr && nshap > 0) lupdt = true;

        }

        //if the option exists to just delete images, then skip everything below

        if (!lclr)
        {
            //ready to read all updated images

            Console.Error.WriteLine("<reading " + xShapes.getCount() + " shapes>");
            List<XShape> Imgdups = new List<XShape>(); //duplicates to be deleted

            List<Img> Imgs = new List<Img>(); //pictures added

            //retain image Index within the spreadsheet - can change!
            for (int i = 0; i < xShapes.getCount(); ++i)
            {
                Img Img = new Img();

                XShape ImgXS = (XShape)xShapes.getByIndex(i).Value;

                //keep the image's shape

                Img.XS = ImgXS;

                if (lvrb) Console.WriteLine("    reading shape " + i + " '" + ((XNamed)ImgXS).getName() + "' from spreadsheet");

                //get the image's size

                Img.Szs = ImgXS.getSize();

                //get the image's position

                Img.Pts = ImgXS.getPosition();

                //get the image's cell anchor

                //GETS THE PARENT COLUMN AND ROW - but NOT THE FULL BLOCK - if column A is wider than a block

                XTextRange Anchor = ((XTextContent)ImgXS).getAnchor();

                XCellAddressable cellAddress = (XCellAddressable)Anchor;
                CellAddress cell = cellAddress.getCellAddress();
                Img.nrow = cell.Row;
                Img.ncol = cell.Column;

                //guess and test the image name

                foreach (Item pqitm in pqitms)
                    if (pqitm.nrow == Img.nrow)
                    {
                        // Column indices are zero-based, so column J is 9 and maps to 'a', K to
                        // 'b' and so on; for example a shape anchored in row 5, column K, on item
                        // MD0123 gets the name "md0123b".
                        // A shape outside columns J to M gets no name and is removed as having no file.
                        if (Img.ncol >= 9 && Img.ncol <= 12)
                            Img.pqnam = pqitm.pqitem.ToLower() + "abcd"[Img.ncol - 9]; //columns start with J
                        break;
                    }

                if (Img.pqnam != ((XNamed)ImgXS).getName())
                {
                    Console.WriteLine("  wrong shape name for shape at " + (char)(65 + Img.ncol) + (Img.nrow + 1));
                    Console.WriteLine("  --name stored in shape is '" + ((XNamed)ImgXS).getName() + "'");
                    Console.WriteLine("  --name from spreadsheet row item number is '" + Img.pqnam + "'");
                }

                //check this isn't a duplicate with the same name

                foreach (Img Img2 in Imgs)
                    if (Img2.pqnam == Img.pqnam)
                    {
                        // Duplicates are only collected here and removed after the loop, because
                        // removing a shape while indexing xShapes would shift the indices still to
                        // be read.
                        Imgdups.Add(ImgXS);
                        Console.WriteLine("  duplicate shape named '" + Img.pqnam + "'");
                        break;
                    }

                //a duplicate is removed below and takes no further part

                if (Imgdups.Contains(ImgXS)) continue;

                //get the image's pixel size

                XPropertySet xpr = (XPropertySet)ImgXS;
                XGraphic xg = (XGraphic)xpr.getPropertyValue("Graphic").Value;

                Img.Szg = (Size)((XPropertySet)xg).getPropertyValue("SizePixel").Value;

                Img.lshap = true; //image exists in the spreadsheet

                // A shape is kept only if a valid image file with the same seven-character name
                // exists. Shapes with lfile false are removed further down.
                Img.lfile = pqfils.Contains(Img.pqnam);

                Imgs.Add(Img);
            }

            //delete duplicates - REMOVE FROM THE SPREADSHEET!~
            if (Imgdups.Count > 0)
            {
                Console.WriteLine("<deleting " + Imgdups.Count + " duplicate shapes>");
                foreach (XShape Imgdups2 in Imgdups)
                {
                    Console.WriteLine("  shape '" + ((XNamed)Imgdups2).getName() + "' deleted");
                    xShapes.remove(Imgdups2);

                }
                lupdt = true;
            }


            //create new images for image files found that are missing from the spreadsheet

            int nshap1 = Imgs.Count;

            int nrest = 0;
            foreach (string pqfils2 in pqfils)
            {

                bool lfound = false;

                //pqfils2 is not the path

                foreach (Img Img2 in Imgs)
                    if (Img2.pqnam == pqfils2)
                    {
                        lfound = true; //found it
                        break;
                    }

                if (lfound) continue;

                //process image file that is not in the spreadsheet

                ++nrest;

                Img Imgn = new Img();
                Imgn.pqnam = pqfils2;
                Imgn.lfile = true;
                Imgn.lshap = false;

                if (lvrb) Console.WriteLine("    image file '" + pqfils2 + "' has no shape");

                Imgs.Add(Imgn);

            }
            if (nrest == 0) Console.Error.WriteLine("<no new shapes to add>");
            else if (nrest == 1) Console.Error.WriteLine("<adding 1 new shape>");
            else Console.Error.WriteLine("<adding " + nrest + " new shapes>");

            if (lvrb)
                Console.WriteLine("    starting with " + nshap1 + " shapes and " + pqfils.Count + " image files");

            if (nrest > 0)
            {

                object oGP = xMultiComponentFactory.createInstanceWithContext("com.sun.star.graphic.GraphicProvider", xLocalContext);
                if (oGP is null)
                {
                    Console.WriteLine("oGP is null.  Aborting.");
                    return;
                }
                XGraphicProvider XGP = (XGraphicProvider)oGP;

                if (XGP is null)
                {
                    Console.WriteLine("XGP is null.  Aborting.");
                    return;
                }

                //read image files

                for (int i = 0; i < Imgs.Count; ++i)
                {
                    Img Img = Imgs[i];
                    if (!Img.lfile || Img.lshap) continue;

                    //extract row number from file name

                    Img.nrow = -1;
                    foreach (Item pqitm in pqitms)
                        if (pqitm.pqitem.ToLower() == Img.pqnam.Substring(0, 6).ToLower())
                        {
                            Img.nrow = pqitm.nrow;
                            break;
                        }

                    // Files without a matching item were already filtered out earlier, so this
                    // branch only runs if the item list and file list disagree.
                    if (Img.nrow < 0)
                    {
                        Console.WriteLine("  no item row for image '" + Img.pqnam + "' being added");
                        Console.WriteLine("  --putting it in first row of spreadsheet");
                        Img.nrow = 0;
                        continue;
                    }

                    // This turns the column code into a zero-based column index: 'a' (97) gives 10
                    // + 97 - 97 - 1 = 9, which is column J, and 'd' gives 12, which is column M.
                    Img.ncol = 10 + Img.pqnam[6] - 97 - 1; //column J for 'a' - column numbers start at 0

                    if (lvrb) Console.WriteLine("    creating and adding new shape for image '" + Img.pqnam + "'");

                    aLoadProps = new PropertyValue[1];
                    aLoadProps[0] = new PropertyValue();
                    aLoadProps[0].Name = "URL";

                    urlString = "file:///" + folderPath.Replace("\\", "/") + Img.pqnam + ".jpg";

                    aLoadProps[0].Value = new Any(urlString);

                    unoidl.com.sun.star.graphic.XGraphic xGraph = XGP.queryGraphic(aLoadProps);

                    if (xGraph is null)
                    {
                        Console.WriteLine("XG is null.  Aborting.");
                        return;
                    }

                    unoidl.com.sun.star.drawing.XShape xshap = (unoidl.com.sun.star.drawing.XShape)xSpreadsheetServicesFactory.createInstance("com.sun.star.drawing.GraphicObjectShape");

                    if (xshap is null)
                    {
                        Console.WriteLine("XS is null.  Aborting.");
                        return;
                    }

                    //add the shape (new pixture) to the sheet, making it the last item

                    try
                    {
                        xShapes.add(xshap);
                    }
                    catch (System.Exception ex)
                    {
                        Console.WriteLine("Adding '" + Img.pqnam + "': " + ex);
                    }

                    lupdt = true;

                    //load the picture into the shape (shape will then be named correctly)

                    XPropertySet props = (XPropertySet)xshap;
                    // The name is set to the seven-character file stem so the next run can
                    // recognise this shape and does not add it again.
                    props.setPropertyValue("Name", new Any(Img.pqnam));

                    props.setPropertyValue("Graphic", new Any(typeof(XGraphic), xGraph));

                    XCell xCell = xDataSheet.getCellByPosition(Img.ncol, Img.nrow);

                    // Anchoring to the cell is what ties the picture to its row and column;
                    // getAnchor returns that cell on a later run.
                    props.setPropertyValue("Anchor", new Any(typeof(XCell), xCell));

                    //repeat refind for newly created and added shape, from the last one added:
                    //an older shape that is to be removed may hold the same name
                    for (int j = xShapes.getCount() - 1; j >= 0; j--)
                    {
                        XShape Imgjk = (XShape)xShapes.getByIndex(j).Value;

                        XNamed xImagename = (XNamed)Imgjk;

                        if (xImagename.getName() == Img.pqnam)
                        {
                            Img.XS = Imgjk; //new image
                            break;
                        }
                    }

                    //a newly created image will be at the default position/size, as required

                    System.Drawing.Image pqih = System.Drawing.Image.FromFile(folderPath + Img.pqnam + ".jpg");
                    Img.Szg.Height = pqih.Height;
                    Img.Szg.Width = pqih.Width;
                    pqih.Dispose();

                    //Img and cell positions not accessible till picture exists and is renamed, and they will be default

                    Img.Szs = new Size();
                    Img.Pts = new Point();

                    //the defaults
                    Img.Szs.Height = 2500;
                    Img.Szs.Width = 2500;
                    Img.Pts.X = 100;
                    Img.Pts.Y = 100;

                }
            }

            int nremv = 0;
            foreach (Img Img2 in Imgs)
                if (!Img2.lfile)
                    ++nremv;

            if (nremv == 1) Console.Error.WriteLine("<removing 1 shape without an image file>");
            if (nremv > 1) Console.Error.WriteLine("<removing " + nremv + " shapes without image files>");

            for (int i = 0; i < Imgs.Count; ++i)
                if (!Imgs[i].lfile)
                {
                    if (lvrb)
                        Console.WriteLine("    removing shape '" + ((XNamed)Imgs[i].XS).getName() + "'");
                    xShapes.remove(Imgs[i].XS);
                    // RemoveAt shifts later entries down one place, so the index is stepped back
                    // below to revisit the same slot; without it the entry after each removed one
                    // would be skipped.
                    Imgs.RemoveAt(i);

                    --i;

                    lupdt = true;
                }

            if (nremv == 1) Console.WriteLine("  1 shape removed");
            if (nremv > 1) Console.WriteLine("  " + nremv + " shapes removed");

            //refind remaining images and check that they are the right size and position and name

            Console.Error.WriteLine("<checking scale/position/name of " + Imgs.Count + " shape images>");
            int nscal = 0;
            foreach (Img Img in Imgs)
            {
                bool lscal = false;

                if (lvrb)
                    Console.Write("    image '" + Img.pqnam + "'");

                System.Drawing.Image pqih = System.Drawing.Image.FromFile(folderPath + Img.pqnam + ".jpg");
                pqih.Dispose();

                XCell xCell = xDataSheet.getCellByPosition(Img.ncol, Img.nrow);

                Img.Szc = (Size)((XPropertySet)xCell).getPropertyValue("Size").Value;
                Img.Ptc = (Point)((XPropertySet)xCell).getPropertyValue("Position").Value;

                //reduce in just one scale, whichever gridlocks first

                double vw = (double)Img.Szc.Width / Img.Szg.Width;
                double vh = (double)Img.Szc.Height / Img.Szg.Height;

                if (vw < vh)
                {
                    Img.Szn.Width = (int)(vw * Img.Szg.Width);
                    Img.Szn.Height = (int)(vw * Img.Szg.Height);
                }
                else
                {
                    Img.Szn.Width = (int)(vh * Img.Szg.Width);
                    Img.Szn.Height = (int)(vh * Img.Szg.Height);
                }

                //shrink and center picture, horizontally or vertically, depending on image orientation

                if (Img.Szs.Width != Img.Szn.Width || Img.Szs.Height != Img.Szn.Height)
                {
                    if (lvrb)
                        Console.Write(" size (" + Img.Szs.Width + "," + Img.Szs.Height + ")->(" + Img.Szn.Width + "," + Img.Szn.Height + ")");
                    Img.XS.setSize(Img.Szn);

                    lscal = true;
                    lupdt = true;

                }

                Img.Ptn.X = Img.Ptc.X;
                Img.Ptn.Y = Img.Ptc.Y;

                // The spare space is split evenly on each side. For example, a cell 5000 wide at X
                // 1000 holding a picture 3000 wide puts the picture at X 2000.
                if (Img.Szn.Width < Img.Szc.Width)
                    Img.Ptn.X = Img.Ptc.X + (Img.Szc.Width - Img.Szn.Width) / 2;

                if (Img.Szn.Height < Img.Szc.Height)
                    Img.Ptn.Y = Img.Ptc.Y + (Img.Szc.Height - Img.Szn.Height) / 2;

                if (Img.Pts.X != Img.Ptn.X || Img.Pts.Y != Img.Ptn.Y)
                {
                    if (lvrb)
                        Console.Write(" position (" + Img.Pts.X + "," + Img.Pts.Y + ")->(" + Img.Ptn.X + "," + Img.Ptn.Y + ")");
                    Img.XS.setPosition(Img.Ptn);
                    lscal = true;

                    lupdt = true;
                }

                //also test the name

                string XSnam = ((XNamed)Img.XS).getName();
                if (XSnam != Img.pqnam)
                {
                    ((XNamed)Img.XS).setName(Img.pqnam);
                    Console.WriteLine("  shape name " + XSnam + " at " +
                        (char)(65 + Img.ncol) + (Img.nrow + 1) + " replaced with " + Img.pqnam);
                    lscal = true;
                    lupdt = true;
                }

                //count the update

                if (lscal)
                    ++nscal;

                if (lvrb)
                {
                    if (lscal) Console.WriteLine(); else Console.WriteLine(" unchanged");
                }
            }

            if (nscal == 0) Console.WriteLine("  no shape images updated");
            if (nscal == 1) Console.WriteLine("  1 shape image updated");
            if (nscal > 1) Console.WriteLine("  " + nscal + " shape images updated");




        }

        //save the spreadsheet and terminate the document (thus no user interaction is required)

        //mark sheet as modified unless read-only
        XModifiable xmo = (XModifiable)xSpreadsheetComponent;

        // The modified flag is forced on only when not read-only. In read-only mode it is cleared,
        // so the forced close below discards the changes.
        xmo.setModified(!lread);

        //cannot save a read-only file

        if (!lread && lupdt)
        {
            Console.Error.WriteLine("<saving>");
            unoidl.com.sun.star.frame.XStorable xStorable = (XStorable)xSpreadsheetComponent;
            xStorable.store();
        }

        if (lread && lupdt)
        {
            Console.Error.WriteLine("<changes not saved>");
        }

        Console.Error.WriteLine("<closing>");

        unoidl.com.sun.star.util.XCloseable xCloseable = (XCloseable)xSpreadsheetComponent;

        xCloseable.close(true); //close without user interaction

        // The pause gives the closed document time to leave the desktop's component list before
        // that list is checked.
        System.Threading.Thread.Sleep(500); //0.5s for LIBREOFFICE to close

        XDesktop desktop = (XDesktop)xComponentLoader;

        XEnumeration xenum = desktop.getComponents().createEnumeration();
        // The Desktop is shared with any other open documents, so it is terminated only when no
        // component is left.
        if (xenum.hasMoreElements())
        {
            Console.WriteLine("Process not terminated: another instance is running");
        }
        else
        {
            lfile = desktop.terminate();
            if (lfile) Console.WriteLine("Process terminated successfully");
            else Console.WriteLine("Process termination failed (bug in LibreOffice?)");
        }
    }

}
