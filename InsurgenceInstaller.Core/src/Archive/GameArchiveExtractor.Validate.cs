namespace InsurgenceInstaller.Archive;

public sealed partial class GameArchiveExtractor {
    /// <summary>
    /// Refuses names Windows cannot hold or that leave the install folder, before ResolveInside
    /// gets to see them.
    /// </summary>
    private static void Validate(string name) {
        if (name.IndexOfAny(ForbiddenInNames) >= 0) {
            throw new InvalidDataException($"The archive holds a name Windows cannot use: '{name}'");
        }

        if (name.StartsWith('/') || Path.IsPathRooted(name) || name.Split('/').Contains("..")) {
            throw new InvalidDataException($"The archive tries to write outside the install folder: '{name}'");
        }
    }
}
