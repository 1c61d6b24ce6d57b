namespace FileQuickie.Dependencies
{
    public interface IED25519 { }
    public interface IMD5 { }
    public interface IAES { }
    public interface IZip { }
}
