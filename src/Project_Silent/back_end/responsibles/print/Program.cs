/*
 * A console tool that either lists the installed printers or prints one page, described by a JSON
 * job file, on a printer chosen by its number in that list. Main dispatches on the first argument.
 * PrintDocument loads the job into the static fields, picks the printer and hooks
 * PrintDocument_PrintPage, which Print raises. The handler walks the entries in order, drawing
 * each entry's image and then its text at a running vertical position. The helpers place each item
 * across its column by alignment, and HasMorePages is never set, so only one page is produced.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;

class Program
{
    /// <summary>
    /// Root of the JSON job; StartX and StartY are offsets added to every entry, and Data is drawn
    /// in list order.
    /// </summary>
    private class PrintInstruction
    {
        public int StartX { get; set; }
        public int StartY { get; set; }
        public List<PrintData> Data { get; set; }
    }

    private class PrintData
    {
        private int _startX;
        private int _endX;
        /// <summary>
        /// Entry positions are percentages of this width, so the setters below turn a JSON value of
        /// 50 into 95, and 33 into 62 because integer division truncates.
        /// </summary>
        private const int MaxWidth = 190;

        public int StartX
        {
            get => _startX;
            // Zero or negative percentages clamp to 0; Json.NET assigns through this setter, so
            // the stored value is always already scaled.
            set => _startX = value > 0 ? (value * MaxWidth) / 100 : 0;
        }
        public int EndX
        {
            get => _endX;
            set => _endX = value > 0 ? (value * MaxWidth) / 100 : 0;
        }
        public string Text { get; set; }
        public int FontSize { get; set; }
        public string FontWeight { get; set; }
        public int LineSpacing { get; set; }
        public string Align { get; set; }
        public string ImagePath { get; set; }
        /// <summary>
        /// Image size is used as given, not scaled like StartX and EndX, and the image is stretched
        /// to fit it.
        /// </summary>
        public int ImageWidth { get; set; }
        public int ImageHeight { get; set; }
        /// <summary>
        /// When false the vertical position does not advance, so the next entry is drawn on the
        /// same line.
        /// </summary>
        public bool IsNewLine { get; set; }
    }

    /// <summary>
    /// Set by PrintDocument before Print is called and read by the page handler, which receives no
    /// other way to reach the job.
    /// </summary>
    private static List<PrintData> printDataList;
    private static int startX;
    private static int startY;

    static void Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("Usage: ThermalPrinterTest.exe <list | print> [printer_index] [json_file_path]");
            return;
        }

        string command = args[0].ToLower();

        if (command == "list")
        {
            ListPrinters();
        }
        else if (command == "print" && args.Length == 3)
        {
            // The index is only parsed here; its range is checked in PrintDocument against the
            // same printer list.
            if (int.TryParse(args[1], out int printerIndex) &&
                File.Exists(args[2]))
            {
                PrintDocument(printerIndex, args[2]);
            }
            else
            {
                Console.WriteLine("Invalid printer index or JSON file path.");
            }
        }
        else
        {
            Console.WriteLine("Invalid command or arguments.");
        }
    }

    private static void ListPrinters()
    {
        List<string> printers = PrinterSettings.InstalledPrinters.Cast<string>().ToList();
        if (!printers.Any())
        {
            Console.WriteLine("No printers found.");
            return;
        }

        Console.WriteLine("Available printers:");
        for (int i = 0; i < printers.Count; i++)
        {
            // Numbers are 1-based, and PrintDocument subtracts one, so the user passes the number
            // shown here.
            Console.WriteLine($"{i + 1}: {printers[i]}");
        }
    }

    private static void PrintDocument(int printerIndex, string jsonFilePath)
    {
        string jsonString = File.ReadAllText(jsonFilePath);
        PrintInstruction printJob = JsonConvert.DeserializeObject<PrintInstruction>(jsonString);

        startX = printJob.StartX;
        startY = printJob.StartY;
        printDataList = printJob.Data;

        List<string> printers = PrinterSettings.InstalledPrinters.Cast<string>().ToList();

        // The check runs after the JSON is read, so it reports the index only for a file that
        // deserialized.
        if (printerIndex < 1 || printerIndex > printers.Count)
        {
            Console.WriteLine("Invalid printer index.");
            return;
        }

        string selectedPrinter = printers[printerIndex - 1];
        Console.WriteLine("Selected printer: " + selectedPrinter);

        PrintDocument printDoc = new PrintDocument();
        printDoc.PrinterSettings.PrinterName = selectedPrinter;
        printDoc.PrintPage += PrintDocument_PrintPage;

        try
        {
            // Print raises PrintPage for the page before returning; failures are written to the
            // console instead of being rethrown.
            printDoc.Print();
            Console.WriteLine("Print job sent successfully.");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"An error occurred while printing: {ex.Message}");
        }
    }

    private static void PrintDocument_PrintPage(object sender, PrintPageEventArgs e)
    {
        // Vertical layout restarts at the job's StartY each time a page is rendered.
        float currentY = startY;

        foreach (var data in printDataList)
        {
            // An entry with an empty or missing image path draws no image and keeps only its text.
            if (!string.IsNullOrEmpty(data.ImagePath) && File.Exists(data.ImagePath))
            {
                using (Image img = Image.FromFile(data.ImagePath))
                {
                    // The column width is EndX minus StartX after scaling, so StartX 10 and EndX
                    // 60 give x 19 and width 95.
                    DrawAlignedImage(e, img, startX + data.StartX, currentY, data.ImageWidth, data.ImageHeight, GetTextAlign(data.Align), data.EndX - data.StartX);

                    if (data.IsNewLine)
                    {
                        // Only the image height is added here, with no line spacing, so text in
                        // the same entry starts directly below the image.
                        currentY += data.ImageHeight; // Move to the next line
                    }
                }
            }

            if (!string.IsNullOrEmpty(data.Text))
            {
                using (Font font = new Font("Arial", data.FontSize, GetFontStyle(data.FontWeight)))
                {
                    // The returned Y is the top of the last line drawn, not below it, so the step
                    // further down is what clears that line.
                    currentY = DrawAlignedText(e, data.Text, startX + data.StartX, currentY, font, GetTextAlign(data.Align), data.EndX - data.StartX, data.LineSpacing);

                    if (data.IsNewLine)
                    {
                        currentY += font.Height + data.LineSpacing; // Move to the next line
                    }
                }
            }
        }
    }

    /// <summary>
    /// Draws the text in one line when it fits the column, otherwise wraps it greedily at spaces,
    /// and returns the Y of its final line.
    /// </summary>
    private static float DrawAlignedText(PrintPageEventArgs e, string text, float startX, float currentY, Font font, TextAlign alignment, float textWidth, float lineSpacing)
    {
        SizeF textSize = e.Graphics.MeasureString(text, font);
        float xPosition = startX;

        if (textSize.Width <= textWidth)
        {
            switch (alignment)
            {
                case TextAlign.Left:
                    xPosition = startX;
                    break;
                case TextAlign.Center:
                    xPosition = startX + (textWidth - textSize.Width) / 2;
                    break;
                case TextAlign.Right:
                    xPosition = startX + textWidth - textSize.Width;
                    break;
            }
            e.Graphics.DrawString(text, font, Brushes.Black, xPosition, currentY);
        }
        else
        {
            string[] words = text.Split(' ');
            string line = "";

            foreach (string word in words)
            {
                // Each candidate keeps a trailing space, so the width test includes it and a line
                // stays just short of the column edge.
                string testLine = line + word + " ";
                SizeF testSize = e.Graphics.MeasureString(testLine, font);

                // The word that overflows is not drawn on this line; the finished line is flushed
                // and the word starts the next one.
                if (testSize.Width > textWidth)
                {
                    switch (alignment)
                    {
                        case TextAlign.Left:
                            xPosition = startX;
                            break;
                        case TextAlign.Center:
                            xPosition = startX + (textWidth - e.Graphics.MeasureString(line, font).Width) / 2;
                            break;
                        case TextAlign.Right:
                            xPosition = startX + textWidth - e.Graphics.MeasureString(line, font).Width;
                            break;
                    }
                    e.Graphics.DrawString(line, font, Brushes.Black, xPosition, currentY);
                    currentY += font.Height + lineSpacing;
                    line = word + " ";
                }
                else
                {
                    line = testLine;
                }
            }

            // The remaining words are flushed after the loop with the same alignment rules as the
            // earlier lines.
            switch (alignment)
            {
                case TextAlign.Left:
                    xPosition = startX;
                    break;
                case TextAlign.Center:
                    xPosition = startX + (textWidth - e.Graphics.MeasureString(line, font).Width) / 2;
                    break;
                case TextAlign.Right:
                    xPosition = startX + textWidth - e.Graphics.MeasureString(line, font).Width;
                    break;
            }
            e.Graphics.DrawString(line, font, Brushes.Black, xPosition, currentY);
        }

        return currentY;
    }

    /// <summary>
    /// Aligns the image by its own width within the column: centered means half the spare width on
    /// the left, so a 95-wide column and a 55-wide image give an offset of 20.
    /// </summary>
    private static void DrawAlignedImage(PrintPageEventArgs e, Image image, float startX, float currentY, int imageWidth, int imageHeight, TextAlign alignment, float textWidth)
    {
        float xPosition = startX;

        switch (alignment)
        {
            case TextAlign.Left:
                xPosition = startX;
                break;
            case TextAlign.Center:
                xPosition = startX + (textWidth - imageWidth) / 2;
                break;
            case TextAlign.Right:
                xPosition = startX + textWidth - imageWidth;
                break;
        }

        e.Graphics.DrawImage(image, new RectangleF(xPosition, currentY, imageWidth, imageHeight));
    }

    private static FontStyle GetFontStyle(string fontWeight)
    {
        // Matching ignores case; null or any other value, such as "normal", falls back to Regular,
        // and only one style can be chosen.
        switch (fontWeight?.ToLower())
        {
            case "bold":
                return FontStyle.Bold;
            case "italic":
                return FontStyle.Italic;
            default:
                return FontStyle.Regular;
        }
    }

    private enum TextAlign
    {
        Left,
        Center,
        Right
    }

    private static TextAlign GetTextAlign(string align)
    {
        // As with the font weight, null or an unknown value falls back to Left alignment.
        switch (align?.ToLower())
        {
            case "center":
                return TextAlign.Center;
            case "right":
                return TextAlign.Right;
            default:
                return TextAlign.Left;
        }
    }
}
