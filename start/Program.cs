// Start of the game outside the Unity editor: plays the host's part (settings, start-up hooks, first scene, frame loop).
public static class Program
{
    public static int Main(string[] args)
    {
        return 0;
    }
}
