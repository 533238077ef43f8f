namespace PageCaptureStudio.Core.Models;

public enum CaptureMode { Automatic, Manual, Timed }

/// <summary>The key that turns the page in the target program.</summary>
public enum NavigationKey { PageDown, Right, Down, Space, Enter }

/// <summary>What a run does when the page on screen repeats the last one after every retry.</summary>
public enum DuplicatePolicy { EndSession, Skip, Keep }

public enum ImageFormat { Png, Jpeg }

public enum AppTheme { System, Light, Dark }

public enum SessionStatus { Empty, Active, Paused, Interrupted, Captured, Exported }

[Flags]
public enum ExportOutputs { None = 0, MergedPdf = 1, SeparatePdf = 2, PngImages = 4, JpegImages = 8 }

public enum PdfPageSize { Auto, A4, Letter, Legal }

/// <summary>Auto picks landscape for images wider than tall.</summary>
public enum PdfOrientation { Auto, Portrait, Landscape }

/// <summary>Fit keeps the whole image inside the margins.</summary>
public enum PdfImageFit { Fit, Stretch, Cover }
