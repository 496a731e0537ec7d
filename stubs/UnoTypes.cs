// Stand-in for LibreOffice's .NET bridge (cli_uretypes, cli_oootypes): not LibreOffice's code. It
// declares only the UNO types and members that ADDPIX calls; UnoBridge.cs hands every call on to a
// real LibreOffice.
using System;

namespace unoidl.com.sun.star.uno
{
    public interface XComponentContext { lang.XMultiComponentFactory getServiceManager(); }
}

namespace unoidl.com.sun.star.lang
{
    public interface XMultiComponentFactory { object createInstanceWithContext(string aServiceSpecifier, uno.XComponentContext Context); }
    public interface XMultiServiceFactory { object createInstance(string aServiceSpecifier); }
    public interface XComponent { }
}

namespace unoidl.com.sun.star.frame
{
    public interface XComponentLoader { lang.XComponent loadComponentFromURL(string URL, string TargetFrameName, int SearchFlags, beans.PropertyValue[] Arguments); }
    public interface XStorable { void store(); }
    public interface XDesktop
    {
        bool terminate();
        container.XEnumerationAccess getComponents();
    }
}

namespace unoidl.com.sun.star.beans
{
    public class PropertyValue
    {
        public string Name;
        /// <summary>
        /// The real PropertyValue also has Handle and State fields; Encode sends only the fields
        /// declared here, so just Name and Value reach the office.
        /// </summary>
        public global::uno.Any Value;
    }

    public interface XPropertySet
    {
        global::uno.Any getPropertyValue(string PropertyName);
        void setPropertyValue(string aPropertyName, global::uno.Any aValue);
    }
}

namespace unoidl.com.sun.star.container
{
    [Serializable]
    public class NoSuchElementException : Exception
    {
        /// <summary>
        /// The real exception derives from unoidl.com.sun.star.uno.Exception and its constructor
        /// also takes a Context object; this one is a plain System.Exception built from a message
        /// alone.
        /// </summary>
        public NoSuchElementException(string message) : base(message) { }
        protected NoSuchElementException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    public interface XNameAccess { global::uno.Any getByName(string aName); }
    public interface XIndexAccess
    {
        int getCount();
        global::uno.Any getByIndex(int Index);
    }
    public interface XNamed
    {
        string getName();
        void setName(string aName);
    }
    public interface XEnumerationAccess { XEnumeration createEnumeration(); }
    public interface XEnumeration { bool hasMoreElements(); }
}

namespace unoidl.com.sun.star.table
{
    public interface XCell { }
    public interface XCellRange
    {
        XCell getCellByPosition(int nColumn, int nRow);
        XCellRange getCellRangeByName(string aRange);
    }
    public class CellAddress
    {
        public int Column;
        public int Row;
    }
    /// <summary>
    /// The real struct also has Sheet, StartColumn, StartRow and EndColumn; Decode fills only
    /// declared fields, so only EndRow comes back.
    /// </summary>
    public class CellRangeAddress { public int EndRow; }
}

namespace unoidl.com.sun.star.sheet
{
    public interface XSpreadsheetDocument { XSpreadsheets getSheets(); }
    public interface XSpreadsheets { }
    public interface XSheetCellRange : table.XCellRange { }
    public interface XSpreadsheet : XSheetCellRange { XSheetCellCursor createCursor(); }
    public interface XSheetCellCursor { }
    public interface XUsedAreaCursor { void gotoEndOfUsedArea(bool bExpand); }
    public interface XCellRangeAddressable { table.CellRangeAddress getRangeAddress(); }
    public interface XCellAddressable { table.CellAddress getCellAddress(); }
}

namespace unoidl.com.sun.star.text
{
    public interface XTextRange { string getString(); }
    public interface XTextContent { XTextRange getAnchor(); }
}

namespace unoidl.com.sun.star.drawing
{
    public interface XDrawPageSupplier { XDrawPage getDrawPage(); }
    public interface XDrawPage { }
    public interface XShapes : container.XIndexAccess
    {
        void add(XShape xShape);
        void remove(XShape xShape);
    }
    public interface XShape
    {
        awt.Size getSize();
        void setSize(awt.Size aSize);
        awt.Point getPosition();
        void setPosition(awt.Point aPosition);
    }
}

namespace unoidl.com.sun.star.awt
{
    public class Size
    {
        public int Width;
        public int Height;
        public Size() { }
        public Size(int Width, int Height)
        {
            this.Width = Width;
            this.Height = Height;
        }
    }

    public class Point
    {
        public int X;
        public int Y;
        public Point() { }
        public Point(int X, int Y)
        {
            this.X = X;
            this.Y = Y;
        }
    }
}

namespace unoidl.com.sun.star.util
{
    public interface XModifiable { void setModified(bool bModified); }
    public interface XCloseable { void close(bool DeliverOwnership); }
}

namespace unoidl.com.sun.star.graphic
{
    public interface XGraphic { }
    public interface XGraphicProvider { XGraphic queryGraphic(beans.PropertyValue[] MediaProperties); }
}
