/*
 * Tests the property system through a DependencyObject subclass with a validated,
 * invalidation-tracked Size property, a property whose SetValue is refused, and an attached Tag
 * whose metadata a derived type overrides with getter and setter delegates. A small Changeable
 * counter covers Changed notification, copying and freezing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Xunit;

namespace CoreBase.Tests
{
    public class PropertySystemTests
    {
        class Owner : DependencyObject
        {
            public static readonly List<string> Invalidated = new List<string>();
            /// <summary>
            /// Default 3; each invalidation appends "Size" to the shared list, and the validation
            /// delegate refuses negative values.
            /// </summary>
            public static readonly DependencyProperty SizeProperty = DependencyProperty.Register("Size", typeof(int), typeof(Owner),
                new PropertyMetadata(3, delegate(DependencyObject d) { Invalidated.Add("Size"); }),
                delegate(object value) { return (int)value >= 0; });
            /// <summary>
            /// With this metadata SetValue is expected to throw InvalidOperationException and the
            /// default "fixed" to remain.
            /// </summary>
            public static readonly DependencyProperty FixedProperty = DependencyProperty.Register("Fixed", typeof(string), typeof(Owner),
                new PropertyMetadata("fixed", true));
            public static readonly DependencyProperty TagProperty = DependencyProperty.RegisterAttached("Tag", typeof(string), typeof(Owner));
        }

        class Derived : Owner
        {
            public string Stored;
        }

        class Counter : Changeable
        {
            public int Value;
            /// <summary>
            /// WritePreamble comes before the write and WritePostscript after; the tests expect a
            /// frozen counter to throw from Set and a live one to raise Changed.
            /// </summary>
            public void Set(int value) { WritePreamble(); Value = value; WritePostscript(); }
            protected override Changeable CloneCore(bool shallowClone) { return new Counter { Value = Value }; }
        }

        static Counter MakeCounter(int value)
        {
            return new Counter { Value = value };
        }

        [Fact]
        public void SetGetClearRunTheMetadataAndTheOverrides()
        {
            Owner o = new Owner();
            // Cleared after construction so only the SetValue and ClearValue below are counted,
            // giving two entries.
            Owner.Invalidated.Clear();
            Assert.Equal(3, o.GetValue(Owner.SizeProperty));
            o.SetValue(Owner.SizeProperty, 7);
            Assert.Equal(7, o.GetValue(Owner.SizeProperty));
            o.ClearValue(Owner.SizeProperty);
            Assert.Equal(3, o.GetValue(Owner.SizeProperty));
            // After ClearValue no local value remains, so ReadLocalValue returns the unset marker
            // rather than the default 3.
            Assert.Same(UnsetValue.Instance, o.ReadLocalValue(Owner.SizeProperty));
            Assert.Equal(new[] { "Size", "Size" }, Owner.Invalidated);

            Assert.Same(Owner.TagProperty, DependencyProperty.FromName("Tag", typeof(Owner)));
            // For Derived the setter stores into the Stored field and the getter builds the value
            // from it, so SetValue("x") reads back as "got x" while no local value is kept.
            Owner.TagProperty.OverrideMetadata(typeof(Derived), new PropertyMetadata(
                delegate(DependencyObject d) { return "got " + ((Derived)d).Stored; },
                delegate(DependencyObject d, object value) { ((Derived)d).Stored = (string)value; }));
            Derived derived = new Derived();
            derived.SetValue(Owner.TagProperty, "x");
            Assert.Equal("got x", derived.GetValue(Owner.TagProperty));
            Assert.Same(UnsetValue.Instance, derived.ReadLocalValue(Owner.TagProperty));

            // A metadata list searched past the empty slots that growth left.
            MS.Utility.PropertyMetadataList list = new MS.Utility.PropertyMetadataList();
            // Only slot 2 is filled, so IndexOf is expected to return 2.
            list.EnsureIndex(2);
            list.List[2] = Owner.TagProperty.GetMetadata(typeof(Derived));
            Assert.Equal(2, list.IndexOf(list.List[2]));
        }

        [Fact]
        public void RefusedValuesLeaveTheLocalValue()
        {
            Owner o = new Owner();
            o.SetValue(Owner.SizeProperty, 1);
            // -1 fails validation and "one" is not an int; both throw ArgumentException, and the
            // local value 1 must survive.
            Assert.Throws<ArgumentException>(() => o.SetValue(Owner.SizeProperty, -1));
            Assert.Throws<ArgumentException>(() => o.SetValue(Owner.SizeProperty, "one"));
            Assert.Throws<InvalidOperationException>(() => o.SetValue(Owner.FixedProperty, "other"));
            Assert.Equal(1, o.GetValue(Owner.SizeProperty));
            Assert.Equal("fixed", o.GetValue(Owner.FixedProperty));
        }

        [Fact]
        public void LocalValuesAreEnumerated()
        {
            Owner o = new Owner();
            o.SetValue(Owner.SizeProperty, 5);
            o.SetValue(Owner.TagProperty, "t");
            Dictionary<string, object> seen = new Dictionary<string, object>();
            LocalValueEnumerator e = o.GetLocalValueEnumerator();
            while (e.MoveNext())
            {
                seen.Add(e.Current.Property.Name, e.Current.Value);
            }
            Assert.Equal(2, e.Count);
            Assert.Equal(5, seen["Size"]);
            Assert.Equal("t", seen["Tag"]);
        }

        [Fact]
        public void ChangeableCopiesFreezesAndNotifies()
        {
            Counter counter = MakeCounter(1);
            int calls = 0;
            EventHandler handler = delegate { calls++; };
            EventHandler other = delegate { calls += 10; };
            // Expected counts: 11 after Set(2), the doubled handler running once plus 10; 12 after
            // Set(3), since one removal leaves handler subscribed; still 12 after the second
            // removal.
            counter.Changed += handler;
            counter.Changed += handler;
            counter.Changed += other;
            counter.Set(2);
            Assert.Equal(11, calls);
            counter.Changed -= handler;
            counter.Changed -= other;
            counter.Set(3);
            Assert.Equal(12, calls);
            counter.Changed -= handler;
            counter.Set(4);
            Assert.Equal(12, calls);

            Counter copy = (Counter)counter.Copy();
            Assert.Equal(4, copy.Value);
            Assert.True(copy.IsChangeable);
            copy.MakeUnchangeable();
            Assert.False(copy.IsChangeable);
            Assert.Throws<InvalidOperationException>(() => copy.Set(5));

            // ForceUnchangeable yields a frozen copy and leaves the original counter changeable.
            Changeable used = ChangeableHelper.UseChangeable(counter, null, ChangeableUsageOverride.ForceUnchangeable);
            Assert.NotSame(counter, used);
            Assert.False(used.IsChangeable);
            Assert.True(counter.IsChangeable);
            // A changeable default given to PropertyMetadata is expected to come back frozen.
            Assert.False(((Changeable)new PropertyMetadata(MakeCounter(1)).DefaultValue).IsChangeable);
        }

        [Fact]
        public void FreezingTellsTheHandlersOnce()
        {
            Counter counter = MakeCounter(1);
            List<bool> seen = new List<bool>();
            // Records IsChangeable at notification time; the single false entry shows one Changed
            // call, raised after freezing, and none for the repeated MakeUnchangeable.
            counter.Changed += delegate { seen.Add(counter.IsChangeable); };
            counter.MakeUnchangeable();
            counter.MakeUnchangeable();
            Assert.Equal(new[] { false }, seen);
        }
    }
}
