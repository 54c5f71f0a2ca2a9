/*
 * Covers first-time onboarding and account restore. Creating an account requires a profile name,
 * writes exactly one .sbgid ID file whose path is shown on screen, and opens the lobby. Going
 * offline and back online restores the same account. Pointing the game at a server that does not
 * know the stored key sends it back to the start of onboarding.
 */
using System.IO;
using SimpleBackgammon.Tests.Game;
using Xunit;

namespace SimpleBackgammon.Tests.Online;

public class OnboardingTests
{
    [Fact]
    public void NewAccountWritesTheIdFileOpensTheLobbyAndIsRestoredAfterGoingOffline()
    {
        using var server = new TestServer();
        using var game = new GameSession(webHosts: server.Hosts);
        game.Click("DE");
        game.Click("Weiter");
        game.Click("Neues Konto anlegen");
        game.Click("Konto anlegen");
        Assert.Contains("Bitte einen Profilnamen eingeben.", game.Screen);
        game.Set("Profilname", "Anna");
        game.Click("Konto anlegen");
        game.WaitFor("Spieler-ID-Datei erstellt");
        var folder = Path.Combine(game.Folder, "home", "Documents", "Simple Backgammon", "Spieler-IDs");
        var file = Assert.Single(Directory.GetFiles(folder, "*.sbgid"));
        Assert.Contains(file, game.Screen);
        game.Click("Weiter");
        game.WaitFor("Abmelden");
        Assert.Contains("Anna", game.Screen);
        // Offline through the bots tab and back: the account comes back through "me".
        OnlineSteps.GoOffline(game);
        game.Click("Online");
        game.WaitFor("Abmelden");
        Assert.Contains("Anna", game.Screen);
    }

    [Fact]
    public void AKeyTheServerNoLongerKnowsReturnsToOnboarding()
    {
        using var server = new TestServer();
        using var game = OnlineSteps.NewPlayer(server);
        OnlineSteps.GoOffline(game);
        using var other = new TestServer();
        // Redirecting the host mapping to a fresh server makes the stored key unknown there. The
        // country picker ("FR") appearing without a logout button shows that onboarding has
        // restarted.
        System.Environment.SetEnvironmentVariable("UNITY_WEB_HOSTS", other.Hosts);
        game.Click("Online");
        game.WaitFor("FR");
        Assert.DoesNotContain("Abmelden", game.Screen);
    }
}
