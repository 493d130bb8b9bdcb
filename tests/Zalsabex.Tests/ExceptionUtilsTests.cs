/*
 * Checks the text that ExceptionUtils.ExceptionToString builds, by searching it for fixed label
 * strings. Exceptions are first thrown and caught through _Thrown so they carry a stack trace and
 * target site, except in the never-thrown case.
 */
using System;
using Broo;
using Xunit;
using Zalsabex.Exceptions;

namespace Zalsabex.Tests
{
    public class ExceptionUtilsTests
    {
        /// <summary>
        /// Throwing and catching here makes TargetSite and the stack trace name _Thrown, which the
        /// ordering test looks for.
        /// </summary>
        private static Exception _Thrown(Exception exception)
        {
            try
            {
                throw exception;
            }
            catch (Exception exp)
            {
                return exp;
            }
        }

        [Fact]
        public void ExceptionToString_PutsInnerBeforeOuterWithThePrefixOnlyOnTheOuterMessage()
        {
            var inner = _Thrown(new FormatException("inner message"));
            var report = ExceptionUtils.ExceptionToString("Test ", _Thrown(new InvalidOperationException("outer message", inner)), "Prefix");

            var order = new[]
            {
                "--[ INNER EXCEPTION ]",
                "   Inner Exception Type:        System.FormatException\n",
                "   Inner Exception Message:     inner message\n",
                "--[ Inner Stack Trace ]",
                "--[ OUTER EXCEPTION ]",
                "   Outer Exception Type:        System.InvalidOperationException\n",
                "   Outer Exception Target Site: ExceptionUtilsTests._Thrown\n",
                "   Outer Exception Message:     Prefix: outer message\n",
                "--[ Outer Stack Trace ]",
                "   Zalsabex.Tests.ExceptionUtilsTests._Thrown(Exception exception)\n",
            };
            // Each search starts where the previous part was found, so the parts must appear in
            // this order.
            var at = 0;
            foreach (var part in order)
            {
                at = report.IndexOf(part, at, StringComparison.Ordinal);
                Assert.True(at >= 0, "missing in order: " + part + "\n" + report);
            }
            // The message prefix reaches only the outer message, and with an inner exception the
            // labels read Inner and Outer instead of taking the "Test " prefix.
            Assert.DoesNotContain("Prefix: inner", report);
            Assert.DoesNotContain("Test Exception", report);
        }

        [Fact]
        public void ExceptionToString_WritesEachDataEntryOrNone()
        {
            var withData = new Exception("message");
            withData.Data["file"] = "settings.ini";
            withData.Data[2] = 3;
            // Entries appear as data[key] = 'value', a non-string key or value written as its
            // text, and an exception without entries gets none.
            Assert.Contains("   Exception Data:        \n      data[file] = 'settings.ini'\n      data[2] = '3'\n\n", ExceptionUtils.ExceptionToString("", withData));

            Assert.Contains("   Exception Data:        none\n", ExceptionUtils.ExceptionToString("", new Exception("message")));
        }

        [Fact]
        public void ExceptionToString_ReportsANeverThrownCriticalTraceException()
        {
            // Never thrown, the exception has no target site or stack trace, so the report shows
            // fallback text and ends at the empty trace heading.
            var report = ExceptionUtils.ExceptionToString("Critical ", new CriticalTraceException("never thrown"));

            Assert.Contains("   Critical Exception Type:        Zalsabex.Exceptions.CriticalTraceException\n", report);
            Assert.Contains("   Critical Exception Target Site: COULD NOT GET TARGETSITE: ", report);
            Assert.Contains("   Critical Exception Message:     never thrown\n", report);
            Assert.EndsWith("--[ Critical Stack Trace ]------------\n", report);
        }

        [Fact]
        public void ExceptionToString_PutsTheScriptStackTraceOfABrooScriptExceptionFirst()
        {
            var report = ExceptionUtils.ExceptionToString("", _Thrown(new BrooScriptException("script failed", "at main (game.broo:12)")));

            // The script's own stack trace opens the report under its own heading, before the
            // Exception Source line.
            Assert.StartsWith("--[ BROOSCRIPT EXCEPTION ]-------------------------------------------\n\nat main (game.broo:12)\n   Exception Source:", report);
            Assert.Contains("   Exception Type:        Broo.BrooScriptException\n", report);
        }

        [Fact]
        public void ExceptionToString_GivesAnOrdinaryExceptionNoScriptSectionWhileTheRuntimeIsLoaded()
        {
            // The type must come from the Broo.Runtime assembly, so the check below runs with that
            // runtime loaded.
            Assert.Equal("Broo.Runtime", typeof(BrooScriptException).Assembly.GetName().Name);

            Assert.DoesNotContain("BROOSCRIPT", ExceptionUtils.ExceptionToString("", _Thrown(new InvalidOperationException("plain"))));
        }
    }
}
