/// <summary>
/// One direction of a save: ReadStore fills the referenced values from saved data (a missing key
/// leaves them as they are), WriteStore records them. The same Convert calls therefore both save
/// and load an object.
/// </summary>
public interface IPersistentStore
{
    void Convert<T>(string key, ref T data);
    void Convert(string key, ref int value);
    void Convert(string key, ref float value);
    void Convert(string key, ref bool flag);
    void Convert(string key, ref string value);
}
