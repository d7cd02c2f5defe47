/*
 * Fixes the formats and rules that other code relies on: MonitorKey joins a machine address and a
 * monitor handler into one string, ImageCacheService stores snapshots under that same string, and
 * MachineAddressListAttribute accepts only non-empty lists of 12 hex digits.
 */
using System.Collections.Generic;
using System.Drawing;
using Maw.Domain.Core.Common.Attributes;
using Maw.Domain.Core.Common.MonitorKey;
using Maw.Services;
using Xunit;

namespace Maw.Tests.MawLayer
{
    /// <summary>Screen keys (the viewers' SignalR group, the snapshot cache key) and the machine-address rule.</summary>
    public class KeysAndValidationTests
    {
        [Fact]
        public void MonitorKeyJoinsAddressAndHandler()
        {
            // The address, an underscore, then the handler exactly as given, with its backslashes
            // left as they are.
            Assert.Equal("A1B2C3D4E5F6_\\\\.\\DISPLAY1", MonitorKey.CreateFormattedString("A1B2C3D4E5F6", "\\\\.\\DISPLAY1"));
            var key = new MonitorKey { MachinePhysicalAddress = "A1B2C3D4E5F6", MonitorHandler = "h1" };
            // ToString gives the same string as CreateFormattedString for the key's two
            // properties.
            Assert.Equal(MonitorKey.CreateFormattedString("A1B2C3D4E5F6", "h1"), key.ToString());
        }

        [Fact]
        public void SnapshotCacheKeepsTheLastImageUnderTheScreensKey()
        {
            var first = new Bitmap(2, 2);
            var second = new Bitmap(3, 3);
            // SetImage returns the key it stored the image under; ImageCacheService.Instance is
            // shared by the whole process, so entries from other tests stay in it.
            string key = ImageCacheService.Instance.SetImage("0A0B0C0D0E0F", "screen-1", 0, first);
            Assert.Equal(MonitorKey.CreateFormattedString("0A0B0C0D0E0F", "screen-1"), key);
            // The third argument differs between the two calls, yet the key is the same, and the
            // second image replaces the first.
            Assert.Equal(key, ImageCacheService.Instance.SetImage("0A0B0C0D0E0F", "screen-1", 1, second));
            Assert.Same(second, ImageCacheService.Instance.GetImage(key));
            // An unknown key and a null key both give null instead of throwing.
            Assert.Null(ImageCacheService.Instance.GetImage("0A0B0C0D0E0F_unknown"));
            Assert.Null(ImageCacheService.Instance.GetImage(null));
        }

        [Fact]
        public void MachineAddressListAcceptsOnlyNonEmptyListsOfTwelveHexDigits()
        {
            var rule = new MachineAddressListAttribute();
            // Hex digits are accepted in either case.
            Assert.True(rule.IsValid(new List<string> { "a1b2c3d4e5f6", "A1B2C3D4E5F6" }));
            Assert.False(rule.IsValid(null));
            Assert.False(rule.IsValid(new List<string>()));
            // An 11-digit entry, a non-hex character or a null entry makes the whole list invalid,
            // even when other entries are valid.
            Assert.False(rule.IsValid(new List<string> { "a1b2c3d4e5f6", "a1b2c3d4e5f" }));
            Assert.False(rule.IsValid(new List<string> { "a1b2c3d4e5g6" }));
            Assert.False(rule.IsValid(new List<string> { "a1b2c3d4e5f6", null }));
            // The error message includes the name it is formatted with.
            Assert.Contains("machineAddresses", rule.FormatErrorMessage("machineAddresses"));
        }
    }
}
