/*
 * Checks how a Profile is read from a mail URL, which port it falls back to, when AuthorityChanged
 * fires, that Clone shares nothing observable, and that ProfileStore round-trips profiles through
 * profiles.ini. Parallel test runs are turned off for the assembly, since these tests and the
 * connection tests change the process's current directory and share the static trace source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Smdn.Applications.MRAConnector.Tests {
  public class ProfileTests {
    [Fact]
    public void ProfileFromUrl()
    {
      // "%40" in the user part unescapes to "@", and ";AUTH=" splits off the mechanism, so the
      // user is "john@example" and the auth type is "CRAM-MD5".
      var imap = new Profile(new Uri("imap://john%40example;AUTH=CRAM-MD5@mail.example:1143/"));
      Assert.Equal(new object[] {ProtocolType.Imap, "john@example", "CRAM-MD5", "mail.example", 1143},
                   new object[] {imap.ProtocolType, imap.UserName, imap.AuthType, imap.Host, imap.Port});

      var pop = new Profile(new Uri("pop://john;AUTH=+APOP@mail.example/"));
      // A URL without a port gives -1.
      Assert.Equal(new object[] {ProtocolType.Pop, "john", "+APOP", "mail.example", -1},
                   new object[] {pop.ProtocolType, pop.UserName, pop.AuthType, pop.Host, pop.Port});
      Assert.Null(new Profile(new Uri("imap://john@mail.example/")).AuthType);

      // Any scheme other than IMAP or POP is rejected.
      Assert.Throws<ArgumentException>(() => new Profile(new Uri("http://john@mail.example/")));
    }

    [Fact]
    public void GetPortDefaults()
    {
      var profile = new Profile();
      // Worked through the defaults: IMAP gives 143, adding SSL Always gives 993, switching to POP
      // gives 995, SSL Never gives 110, and an explicit port always wins.
      Assert.Equal(143, profile.GetPort());
      profile.SslUsage = SslUsage.Always;
      Assert.Equal(993, profile.GetPort());
      profile.ProtocolType = ProtocolType.Pop;
      Assert.Equal(995, profile.GetPort());
      profile.SslUsage = SslUsage.Never;
      Assert.Equal(110, profile.GetPort());
      profile.Port = 2110;
      Assert.Equal(2110, profile.GetPort());
    }

    [Fact]
    public void AuthorityFollowsRealChangesOnly()
    {
      var profile = new Profile();
      var changes = 0;
      profile.AuthorityChanged += (sender, e) => changes++;

      // None of these three settings may alter Authority from that of a new profile, so no event
      // fires.
      profile.Host = "localhost";
      profile.SslUsage = SslUsage.IfAvailable;
      profile.Timeout = 1000;
      Assert.Equal(0, changes);

      profile.Host = "mail.example";
      profile.SslUsage = SslUsage.Always;
      profile.ProtocolType = ProtocolType.Pop;
      profile.AuthType = "+APOP";
      // Each of these four changes the URL, giving one event each.
      Assert.Equal(4, changes);
      Assert.Equal(new Uri("pops://user;AUTH=+APOP@mail.example/"), profile.Authority);
    }

    [Fact]
    public void CloneIsIndependent()
    {
      var profile = new Profile {Host = "mail.example"};
      var changes = 0;
      profile.AuthorityChanged += (sender, e) => changes++;

      // The clone must carry none of the original's subscribers, since changes stays 0 when it is
      // edited.
      var clone = profile.Clone();
      clone.Host = "other.example";
      // Editing the clone's IMAP profile must leave the original's user name as it was.
      clone.GetImapProfile().UserName = "other";

      Assert.Equal(0, changes);
      Assert.Equal(new Uri("imap://user@mail.example/"), profile.Authority);
      Assert.Equal(new Uri("imap://user@other.example/"), clone.Authority);
    }

    [Fact]
    public void ProfilesAreSavedAndLoaded()
    {
      InTemporaryFolder(() => {
        var defaultProfile = new Profile {Host = "mail.example", SslUsage = SslUsage.Always, Timeout = 5000};
        var pop = new Profile {ProtocolType = ProtocolType.Pop, AuthType = "+APOP", Port = 2110,
                               AllowPopStandardLogin = false, SslUsage = SslUsage.Never};
        var imap = new Profile {UserName = "john doe", AuthType = "*", AllowInsecureLogin = true};
        ProfileStore.SaveProfiles(defaultProfile, new Dictionary<string, Profile> {
          {"pop", pop}, {"imap", imap},
        });
        // A section holding only a timeout is expected to be skipped on loading, so only "imap"
        // and "pop" come back.
        File.AppendAllText("profiles.ini", "[broken]\ntimeout = 1\n");

        Profile loadedDefault;
        var loaded = ProfileStore.LoadProfiles(out loadedDefault);

        // A SortedSet makes the check independent of the order in which keys are returned.
        Assert.Equal(new[] {"imap", "pop"}, new SortedSet<string>(loaded.Keys));
        Assert.Equal(new[] {Describe(defaultProfile), Describe(pop), Describe(imap)},
                     new[] {Describe(loadedDefault), Describe(loaded["pop"]), Describe(loaded["imap"])});
      });
    }

    internal static void InTemporaryFolder(Action action)
    {
      var saved = Directory.GetCurrentDirectory();
      var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
      Directory.CreateDirectory(folder);
      Directory.SetCurrentDirectory(folder);
      try {
        action();
      }
      finally {
        // The test leaves the folder before deleting it, since the folder is in use as the current
        // directory until then.
        Directory.SetCurrentDirectory(saved);
        Directory.Delete(folder, true);
      }
    }

    private static string Describe(Profile p)
    {
      // Joins the authority and the settings it does not cover, so one string comparison checks a
      // whole profile.
      return string.Join("|", p.Authority, p.SslUsage, p.AllowInsecureLogin, p.AllowPopStandardLogin, p.AllowApopLogin, p.Timeout);
    }
  }
}
