/*
 * Unit tests for several rules: chat command suggestions, start and end events for a room's game,
 * reconciling an observable collection by key, and size and type limits for profile media. The
 * tests share no state. The media test makes its own temporary folder and deletes it in the
 * finally block, even when an assertion fails.
 */
using System.Collections.ObjectModel;

namespace FenvaTra.Tests;

public sealed class RulesTests
{
    [Fact]
    public void ChatCommandSuggestionsMatchSlashPrefixWithoutSpaces()
    {
        // "/IN" yields exactly one suggestion, "/invite", so prefix matching ignores case.
        Assert.Equal("/invite", Assert.Single(ChatCommands.Suggestions("/IN")).Name);
        // Text with a space or without a leading slash gets no suggestions.
        Assert.Empty(ChatCommands.Suggestions("/invite now"));
        Assert.Empty(ChatCommands.Suggestions("invite"));
        // Surrounding whitespace and different casing still count as an invite.
        Assert.True(ChatCommands.IsInvite(" /Invite "));
    }

    [Fact]
    public void RoomGameLifecycleReportsStartThenEndWithDuration()
    {
        var lifecycle = new RoomGameLifecycle();
        var session = new string('a', 32);
        // The first sighting of a started session gives one Started event. Repeating the same
        // observation gives nothing.
        var started = Assert.Single(lifecycle.Observe(session, 1000, "", 0, 0));
        Assert.Equal(RoomGameEventKind.Started, started.Kind);
        Assert.Empty(lifecycle.Observe(session, 1000, "", 0, 0));

        // With the session moved to the ended arguments, Ended carries 1125 - 1000 = 125 seconds,
        // shown as "2m 05s" with zero-padded seconds.
        var ended = Assert.Single(lifecycle.Observe("", 0, session, 1000, 1125));
        Assert.Equal(RoomGameEventKind.Ended, ended.Kind);
        Assert.Equal(125, ended.DurationSeconds);
        Assert.Equal("2m 05s", RoomGameLifecycle.FormatDuration(ended.DurationSeconds));
        // A repeated end observation is not reported twice.
        Assert.Empty(lifecycle.Observe("", 0, session, 1000, 1125));
    }

    private sealed class Row(string id, string text)
    {
        public string Id { get; } = id;
        public string Text { get; set; } = text;
    }

    [Fact]
    public void CollectionReconcilerUpdatesInPlaceMovesInsertsAndTrims()
    {
        var a = new Row("a", "old");
        var b = new Row("b", "b");
        var target = new ObservableCollection<Row> { a, b, new("c", "c") };
        // Incoming "B" matches existing "b", so keys ignore case and the same object is kept and
        // updated. "c" is dropped, "d" is inserted, and the order follows the incoming list.
        CollectionReconciler.Sync(target, [new Row("B", "b2"), new Row("d", "d"), new Row("a", "new")],
            row => row.Id, (old, incoming) => old.Text = incoming.Text);

        Assert.Equal(["b", "d", "a"], target.Select(row => row.Id));
        Assert.Same(b, target[0]);
        Assert.Same(a, target[2]);
        Assert.Equal("b2", b.Text);
        Assert.Equal("new", a.Text);
    }

    [Fact]
    public void ProfileMediaPolicyEnforcesSizeAndType()
    {
        var folder = Directory.CreateTempSubdirectory("fenvatra-media-");
        try
        {
            FileInfo Write(string name, long length)
            {
                var path = Path.Combine(folder.FullName, name);
                // Only the length is set, so the file holds zeros of the requested size.
                using (var stream = File.Create(path)) stream.SetLength(length);
                return new FileInfo(path);
            }

            ProfileMediaPolicy.Validate(Write("ok.png", 1024));
            // A .gif passes at StaticLimit + 1, while the same size fails for .jpg below.
            ProfileMediaPolicy.Validate(Write("ok.gif", ProfileMediaPolicy.StaticLimit + 1));
            Assert.Throws<ApiException>(() => ProfileMediaPolicy.Validate(Write("big.jpg", ProfileMediaPolicy.StaticLimit + 1)));
            Assert.Throws<ApiException>(() => ProfileMediaPolicy.Validate(Write("big.webp", ProfileMediaPolicy.AnimatedLimit + 1)));
            Assert.Throws<ApiException>(() => ProfileMediaPolicy.Validate(Write("empty.png", 0)));
            // Empty files and .bmp files are also rejected.
            Assert.Throws<ApiException>(() => ProfileMediaPolicy.Validate(Write("doc.bmp", 10)));
        }
        finally { folder.Delete(true); }
    }
}
