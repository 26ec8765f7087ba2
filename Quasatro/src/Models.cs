namespace Quasatro
{
    /// <summary>Photo frame shape.</summary>
    public enum FrameShape { Rectangle, Rounded, Ellipse }

    /// <summary>The design style.</summary>
    public enum DesignStyle { Classico, Luxury, Instagram, Minimal }

    /// <summary>The licensing status.</summary>
    public enum LicenseStatus { Trial, TrialExpired, Licensed }
}
