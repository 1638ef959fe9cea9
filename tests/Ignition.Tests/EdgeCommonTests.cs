/*
 * Unit tests of Edge.Common helpers. They cover DateTimeWithZone parsing, formatting, arithmetic
 * and comparison, TreeNode traversal, moving and neighbour lookup, and the sender title of
 * EmailDetails. Each test builds its own values and shares no state with the others.
 */
using System;
using System.Collections.Generic;
using Edge.Common.Comm;
using Edge.Common.DataStructures;
using Edge.Common.Dates;
using Xunit;

namespace Ignition.Tests
{
    public class EdgeCommonTests
    {
        [Fact]
        public void ParseReadsTheZoneOrFallsBackToTheLocalZone()
        {
            var withZone = DateTimeWithZone.Parse("2004-01-01T10:30:00+05:30");
            var utc = DateTimeWithZone.Parse("2004-01-01T10:30:00Z");
            var noZone = DateTimeWithZone.Parse("2004-01-01 10:30:00");

            // 10:30 at +05:30 is 05:00 UTC, and only the whole hours of the offset show in
            // Timezone.
            Assert.Equal(new DateTime(2004, 1, 1, 5, 0, 0), withZone.DateTimeUTC);
            Assert.Equal(5, withZone.Timezone);
            Assert.Equal(new DateTime(2004, 1, 1, 10, 30, 0), utc.DateTimeUTC);
            Assert.Equal(0, utc.Timezone);
            // Text with no zone takes the local zone of the machine running the tests, so the
            // expected values are computed the same way instead of being written out.
            Assert.Equal(DateTime.Parse("2004-01-01 10:30:00").ToUniversalTime(), noZone.DateTimeUTC);
            Assert.Equal(TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Parse("2004-01-01 10:30:00")).Hours, noZone.Timezone);
            Assert.Throws<FormatException>(() => DateTimeWithZone.Parse("no date+05:30"));
        }

        [Fact]
        public void SortableStringRoundTripsThroughParse()
        {
            // The constructor takes the time as seen in the given zone, here five hours behind
            // UTC.
            var date = new DateTimeWithZone(new DateTime(2004, 1, 1, 10, 30, 0), -5);

            var text = date.ToStringSortable();

            Assert.Equal("2004-01-01T10:30:00-05:00", text);
            var parsed = DateTimeWithZone.Parse(text);
            // Equality compares the instants, and the zone comes back from the text's offset.
            Assert.True(parsed == date);
            Assert.Equal(-5, parsed.Timezone);
        }

        [Fact]
        public void AddingKeepsTheZoneAndComparisonUsesUtc()
        {
            var date = new DateTimeWithZone(new DateTime(2004, 1, 1, 23, 0, 0), 5);

            var later = date.AddHours(2);

            // 23:00 plus two hours crosses midnight in the zone and lands at 01:00 on the next
            // day.
            Assert.Equal(new DateTime(2004, 1, 2, 1, 0, 0), later.DateTimeInZone);
            Assert.Equal(5, later.Timezone);
            Assert.True(date < later);
            // 23:00 at +5 is 18:00 UTC, so it equals 18:00 UTC in zone 0. The set lookup also
            // passes, so equal values hash alike.
            Assert.True(date == new DateTimeWithZone(new DateTime(2004, 1, 1, 18, 0, 0, DateTimeKind.Utc), 0));
            Assert.Contains(new DateTimeWithZone(new DateTime(2004, 1, 1, 18, 0, 0, DateTimeKind.Utc), 0), new HashSet<DateTimeWithZone> { date });
        }

        [Fact]
        public void TraverseTreeWalksPreOrderAndPostOrderAndFlattenFollowsPreOrder()
        {
            var root = new TreeNode<int>(1);
            var two = new TreeNode<int>(2);
            root.AddChild(two);
            two.AddChild(new TreeNode<int>(4));
            root.AddChild(new TreeNode<int>(3));
            var roots = new List<TreeNode<int>> { root };
            var pre = new List<int>();
            var post = new List<int>();

            // The tree is 1 with children 2 and 3, and 4 under 2. Pre-order visits a node before
            // its children, and post-order visits it after them.
            TreeNode<int>.TraverseTree(roots, TreeNode<int>.TraverseType.PreOrder, n => pre.Add(n.Value));
            TreeNode<int>.TraverseTree(roots, TreeNode<int>.TraverseType.PostOrder, n => post.Add(n.Value));

            Assert.Equal(new[] { 1, 2, 4, 3 }, pre);
            Assert.Equal(new[] { 4, 2, 3, 1 }, post);
            Assert.Equal(new[] { 1, 2, 4, 3 }, TreeNode<int>.Flatten(roots));
        }

        [Fact]
        public void AddChildMovesANodeAndGetNodeFindsItsNeighbours()
        {
            var root = new TreeNode<string>("root");
            var other = new TreeNode<string>("other");
            var a = new TreeNode<string>("a");
            var b = new TreeNode<string>("b");
            var c = new TreeNode<string>("c");
            other.AddChild(b);
            // b is added to root while it is still a child of other, and the HasChildren check
            // below shows that AddChild took it away from other.
            root.AddChild(c);
            root.AddChild(a);
            root.AddChild(b);

            // An ordinal sort turns the insertion order c, a, b into a, b, c.
            root.SortChildren(Comparer<TreeNode<string>>.Create((x, y) => string.CompareOrdinal(x.Value, y.Value)));

            Assert.False(other.HasChildren);
            Assert.Same(root, b.GetNode(NodeType.Parent));
            Assert.Same(a, b.GetNode(NodeType.PreviousSibling));
            Assert.Same(c, b.GetNode(NodeType.NextSibling));
            Assert.Same(a, root.GetNode(NodeType.FirstChild));
            Assert.Same(c, root.GetNode(NodeType.LastChild));
            Assert.Null(a.GetNode(NodeType.PreviousSibling));
        }

        [Fact]
        public void EmailSenderTitleFallsBackToTheSenderAddress()
        {
            // With four arguments there is no title, so the sender address is used as the title.
            // The five-argument form takes the title as its second argument.
            Assert.Equal("a@example.org", new EmailDetails("a@example.org", "b@example.org", "s", "body").SenderAddressTitle);
            Assert.Equal("Ignition", new EmailDetails("a@example.org", "Ignition", "b@example.org", "s", "body").SenderAddressTitle);
        }
    }
}
