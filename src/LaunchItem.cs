namespace OrbitLauncher;

public enum ItemKind { App }

public sealed class LaunchItem
{
}
