/*
 * Checks the system report from ExceptionUtils.SysInfoToString against the Eldelin.Debug fields,
 * the OS version, the local time, the CPU blocks and the screens. The Debug fields are static and
 * shared, so each test that depends on them sets them first.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;
using Zalsabex.Exceptions;

namespace Zalsabex.Tests
{
    public class SysInfoTests
    {
        [Fact]
        public void SysInfoToString_ReportsTheProgramsValuesAndTheRuntime()
        {
            Eldelin.Debug.SerialNumber = "SN-42";
            Eldelin.Debug.UserId = "user-7";
            Eldelin.Debug.Version = "3.1.4";

            var report = ExceptionUtils.SysInfoToString();

            // Each value is padded to a fixed column, in the order serial number, user id, version
            // and OS version.
            Assert.Contains("\nDevice Serial Number:  SN-42\nUser Id:               user-7\nZalsabex Version:       3.1.4\nOS Version:            " + Environment.OSVersion + "\n", report);
            Assert.Matches(new Regex(@"^Mono Version:          \d+\.\d+.*$", RegexOptions.Multiline), report);
        }

        [Fact]
        public void SysInfoToString_LeavesOutTheUserIdLineWhenNoUserIsKnown()
        {
            Eldelin.Debug.SerialNumber = "SN-42";
            // A null UserId drops the whole User Id line, so the version line follows the serial
            // number directly.
            Eldelin.Debug.UserId = null;

            var report = ExceptionUtils.SysInfoToString();

            Assert.Contains("Device Serial Number:  SN-42\nZalsabex Version:", report);
            Assert.DoesNotContain("User Id", report);
        }

        [Fact]
        public void SysInfoToString_WritesTheLocalTimeMonthFirstWithTheOffset()
        {
            var offset = DateTimeOffset.Now.Offset;
            // TimeSpan's hh format carries no sign, so it is added here, and an offset of minus
            // five hours reads -05:00.
            var expectedOffset = (offset < TimeSpan.Zero ? "-" : "+") + offset.ToString(@"hh\:mm");

            // Without Multiline, ^ anchors at the report start, so Local Time must be the first
            // line.
            Assert.Matches(new Regex(@"^Local Time:            (0[1-9]|1[0-2])/(0[1-9]|[12]\d|3[01])/\d{4} \d\d:\d\d:\d\d " + Regex.Escape(expectedOffset) + "\n"), ExceptionUtils.SysInfoToString());
        }

        [Fact]
        public void SysInfoToString_CountsEveryLogicalProcessorInTheCpuBlocks()
        {
            var logical = Regex.Matches(ExceptionUtils.SysInfoToString(), @"^CPU(\d+) Num Cores:.*Logical: (\d+)$", RegexOptions.Multiline).Cast<Match>().ToList();

            // CPU blocks are numbered from 0 without gaps, and their logical counts sum to
            // Environment.ProcessorCount.
            Assert.Equal(Enumerable.Range(0, logical.Count).Select(n => n.ToString()), logical.Select(m => m.Groups[1].Value));
            Assert.Equal(Environment.ProcessorCount, logical.Sum(m => int.Parse(m.Groups[2].Value)));
        }

        [Fact]
        public void SysInfoToString_WritesOneBlockPerScreen()
        {
            var report = ExceptionUtils.SysInfoToString();

            Assert.Equal(Screen.AllScreens.Length, Regex.Matches(report, @"^SCREEN\d+ Name:", RegexOptions.Multiline).Count);
            // The primary screen's number is its index in Screen.AllScreens.
            var primary = Array.IndexOf(Screen.AllScreens, Screen.PrimaryScreen);
            var bounds = Screen.PrimaryScreen.Bounds;
            Assert.Contains(string.Format("SCREEN{0} Name:          {1} (primary)\nSCREEN{0} Bounds:        {2},{3} {4}x{5}\n", primary, Screen.PrimaryScreen.DeviceName, bounds.X, bounds.Y, bounds.Width, bounds.Height), report);
        }
    }
}
