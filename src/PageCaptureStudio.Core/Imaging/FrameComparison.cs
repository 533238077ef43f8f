namespace PageCaptureStudio.Core.Imaging;

/// <summary>How alike two frames are: 1 is identical, 0 is nothing alike.</summary>
public readonly record struct FrameComparison(double Similarity);
