/*
 * Push settings: a device name, an integer value, and types pairing bits with descriptions.
 */
namespace TeltaBex;

public class PushSettingsModel{
    public string DevName { get; set; } = "";
    public List<PushModel> types { get; set; }
    public int Value { get; set; }
}

public class PushModel{
    public int Bit { get; set; }
    public string Desc { get; set; }
}
