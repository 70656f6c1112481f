namespace Cylenor;

public sealed class PrivacyOptions
{
    public bool CleanLinks { get; set; } = true;
    public bool ReduceFingerprint { get; set; }
    public bool SecureDns { get; set; }
    int _torPort = 9050;
    public int TorPort
    {
        get => _torPort;
        // Out-of-range ports fall back to 9050 instead of throwing, e.g. 0 or 70000.
        set => _torPort = value is > 0 and <= 65535 ? value : 9050;
    }
    public PrivacyOptions Clone() => (PrivacyOptions)MemberwiseClone();
}
