/// <summary>
/// Writes the fake game DATA folder: dotnet run --project tests/GameData -- DIR [unpatched]
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        FakeGameData.Write(args[0], args.Length < 2 || args[1] != "unpatched");
    }
}
