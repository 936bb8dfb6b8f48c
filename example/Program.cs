/*
 * Runs the parser once from the command line and prints what it returned: the output file, its
 * page count, the split file when one was made, and each key=value token.
 */
using System;
using NLog;
using taldario.PDFCreator.Conversion.Processing.PdfProcessingInterface;
using taldario.PDFCreator.Conversion.Processing.PdfToolsProcessing;

// Parses a PDF: dotnet run --project example -- <pdf> <open> <close>
LogManager.Setup().LoadConfiguration(builder => builder.ForLogger().FilterMinLevel(LogLevel.Warn).WriteToConsole());

IPdfParserFactory factory = new PdfParserFactory();
// Arguments are read by position with no check, so fewer than three throws
// IndexOutOfRangeException.
var parsedFile = factory.BuildPdfParser(args[1], args[2]).ParseDocument(args[0]);

Console.WriteLine($"Output: {parsedFile.Filename} ({parsedFile.NumberOfPages} pages)");
if (parsedFile.SplitDocument != null)
    Console.WriteLine($"Split: {parsedFile.SplitDocument}");
foreach (var token in parsedFile.UserToken.KeyValueDict)
    Console.WriteLine($"{token.Key}={token.Value}");
