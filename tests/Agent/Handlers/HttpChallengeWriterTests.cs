/*
 * Checks that PublishHttpChallengeHandler writes the key authorization to
 * .well-known/acme-challenge/<token> under the command's webroot and deletes it on removal. It
 * also checks that the handler refuses a token that would resolve outside that folder. Each test
 * uses its own temp webroot, which Dispose deletes.
 */
using Agent.Challenges;
using ControlPlane.Core.Commands;

namespace Agent.Tests;

public sealed class HttpChallengeWriterTests : IDisposable
{
    private const string Token = "LoqXcYV8q5ONbJQxbmR7SCTNo3tiAXDfowyjxAjEuX0";
    private readonly string webroot = Directory.CreateTempSubdirectory("webroot-").FullName;

    public void Dispose() => Directory.Delete(webroot, recursive: true);

    /// <summary>
    /// The target type and name are fixed; the remove flag selects between deleting the file and
    /// writing it.
    /// </summary>
    private PublishHttpChallengeCommand Command(string token, string keyAuthorization, bool remove) =>
        new("Nginx", "shop", webroot, token, keyAuthorization, remove);

    [Fact]
    public async Task PublishesTheKeyAuthorizationAndRemovesIt()
    {
        var handler = new PublishHttpChallengeHandler(new HttpChallengeWriter());
        var file = Path.Combine(webroot, ".well-known", "acme-challenge", Token);

        Assert.True((await handler.HandleAsync(Command(Token, Token + ".9jg46WB3rR_AHD-EBXdN7cBkH1WOu0tA3M9fm21mqTI", false), default)).Success);
        Assert.Equal(Token + ".9jg46WB3rR_AHD-EBXdN7cBkH1WOu0tA3M9fm21mqTI", File.ReadAllText(file));

        // Removal passes an empty key authorization, because only the token locates the file.
        Assert.True((await handler.HandleAsync(Command(Token, "", true), default)).Success);
        Assert.False(File.Exists(file));
        // Removing again, with nothing left to remove, still succeeds.
        Assert.True((await handler.HandleAsync(Command(Token, "", true), default)).Success);
    }

    [Fact]
    public async Task RefusesATokenThatLeavesTheChallengeFolder()
    {
        var result = await new PublishHttpChallengeHandler(new HttpChallengeWriter())
            .HandleAsync(Command("../../escape", "../../escape.abc", false), default);

        Assert.False(result.Success);
        // The webroot has no entries at all, not even .well-known, so the token was refused before
        // any folder was created.
        Assert.Empty(Directory.EnumerateFileSystemEntries(webroot, "*", SearchOption.AllDirectories));
    }
}
