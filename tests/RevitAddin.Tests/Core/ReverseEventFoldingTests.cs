/*
 * Covers the parts that hold the user's edits before they are sent. CaptureQueue hands captures
 * out and takes back the ones a pass did not settle. ReverseDrainRetries counts failures for each
 * element id. ObservedRoomEdit.Combine folds two edits to the same room into one.
 */
using RevitAddin.Core;
using Xunit;

namespace RevitAddin.Tests.Core;

/// <summary>How the user's edits are held, returned and retried before they are sent as events.</summary>
public class ReverseEventFoldingTests
{
    [Fact]
    public void Captures_put_back_by_a_settled_pass_come_out_again_ahead_of_later_ones_in_firing_order()
    {
        var queue = new CaptureQueue<string>();
        queue.Enqueue("a");
        queue.Enqueue("b");
        queue.Enqueue("c");

        Assert.True(queue.TryDequeue(out var first));
        Assert.True(queue.TryDequeue(out var second));
        queue.Enqueue("d");
        // The put-back a and b go ahead of c, which is still queued, and of d, which was added
        // later, and they keep their own order.
        queue.PutBack([first, second]);

        Assert.Equal(["a", "b", "c", "d"], queue.TakeAll());
        Assert.True(queue.IsEmpty);
        Assert.False(queue.TryDequeue(out _));
    }

    [Fact]
    public void A_failing_element_is_retried_twice_then_dropped_and_a_success_resets_its_count()
    {
        var retries = new ReverseDrainRetries();

        // Failed returns true while another try is allowed, and Succeeded clears the count. After
        // that reset, two more failures return true and the third returns false, dropping the
        // element.
        Assert.True(retries.Failed(7));
        retries.Succeeded(7);
        Assert.True(retries.Failed(7));
        Assert.True(retries.Failed(7));
        Assert.False(retries.Failed(7));
        // Dropped: a later failure starts a fresh count.
        Assert.True(retries.Failed(7));
    }

    [Fact]
    public void Two_live_room_edits_fold_into_one_where_the_later_value_wins_and_an_unchanged_part_keeps_the_earlier()
    {
        var renamed = new ObservedRoomEdit("uid-1", "Room 1", Name: "Kitchen", Number: null);
        var renumbered = new ObservedRoomEdit("uid-1", "Room 1", Name: null, Number: "101");

        // For each part, the later non-null value wins and a null keeps the earlier one, giving
        // name Kitchen and number 101. Matches checks the room, the field and the value. Combining
        // with null returns the same instance.
        var folded = ObservedRoomEdit.Combine(renamed, renumbered)!;

        Assert.Equal(new ObservedRoomEdit("uid-1", "Room 1", "Kitchen", "101"), folded);
        Assert.True(folded.Matches(new ChangedField("Room 1", "name", "Kitchen")));
        Assert.True(folded.Matches(new ChangedField("Room 1", "number", "101")));
        Assert.False(folded.Matches(new ChangedField("Room 1", "number", "102")));
        Assert.False(folded.Matches(new ChangedField("Room 2", "name", "Kitchen")));
        Assert.Same(renamed, ObservedRoomEdit.Combine(renamed, null));
    }
}
