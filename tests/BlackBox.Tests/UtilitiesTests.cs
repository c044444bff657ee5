/*
 * Tests of two utility helpers: command-line parsing and top-level exception handling.
 * CommandLineOptions turns each "name=value" argument into a call to the matching option's Action.
 * TopLevelExceptionHandler runs an action, logs a thrown exception through each given logger, then
 * hands it on or rethrows it.
 */
using System;
using System.Collections.Generic;
using BlackBox.Utilities;
using BlackBox.Utilities.ExceptionHandling;
using Xunit;

namespace BlackBox.Tests
{
    public class CommandLineOptionsTests
    {
        [Fact]
        public void ProcessCallsTheOptionOfEachArgumentWithItsValue()
        {
            var seen = new List<string>();
            var options = new CommandLineOptions(
                new CommandLineOptions.Option { Parameter = "o|output", Action = v => seen.Add("output:" + v) },
                new CommandLineOptions.Option { Parameter = "once", Action = v => seen.Add("once:" + v) });

            // "o=x" reaches output through its alias, "ONCE" matches once regardless of case and
            // gets an empty value, and "output=a=b" splits at the first '=' only, giving "a=b".
            options.Process(new[] { "output=C:\\results", "o=x", "ONCE", "output=a=b" });

            Assert.Equal(new[] { "output:C:\\results", "output:x", "once:", "output:a=b" }, seen);
        }

        [Fact]
        public void AnUnknownOptionThrowsAndStopsProcessing()
        {
            var seen = new List<string>();
            var options = new CommandLineOptions(
                new CommandLineOptions.Option { Parameter = "once", Action = v => seen.Add("once") });

            // "flow" comes first, so the exception stops processing before "once" reaches its
            // action, which is why seen stays empty.
            var e = Assert.Throws<UnknownCommandLineOptionException>(() => options.Process(new[] { "flow=x.xml", "once" }));

            Assert.Contains("flow", e.Message);
            // A piece of an alias is no alias.
            Assert.Throws<UnknownCommandLineOptionException>(() => new CommandLineOptions(
                new CommandLineOptions.Option { Parameter = "o|output", Action = v => seen.Add("output") }).Process(new[] { "ou" }));
            Assert.Empty(seen);
        }
    }

    public class TopLevelExceptionHandlerTests
    {
        /// <summary>
        /// Records each message, or throws when Fail is set, so a test can place a failing logger
        /// among working ones.
        /// </summary>
        private sealed class ListLogger : ILogger
        {
            public readonly List<string> Lines = new List<string>();
            public bool Fail;

            public void Log(string message)
            {
                if (Fail)
                {
                    throw new InvalidOperationException("logger down");
                }
                Lines.Add(message);
            }
        }

        [Fact]
        public void HandlingLogsThroughEveryLoggerThenHandsTheExceptionToTheHandler()
        {
            var broken = new ListLogger { Fail = true };
            var logger = new ListLogger();
            var order = new List<string>();
            Exception handled = null;

            // The broken logger is passed first; its throw must not keep the second logger from
            // logging before the handler runs.
            TopLevelExceptionHandler.RunWithExceptionHandling(
                () => { throw new ApplicationException("boom"); },
                ex => { handled = ex; order.Add("handler after " + logger.Lines.Count + " log line(s)"); },
                null, broken, logger);

            Assert.IsType<ApplicationException>(handled);
            Assert.Equal(new[] { "handler after 1 log line(s)" }, order);
            Assert.Contains("boom", logger.Lines[0]);
        }

        [Fact]
        public void LoggingLogsAndLetsTheExceptionPropagate()
        {
            var logger = new ListLogger();

            var e = Assert.Throws<ApplicationException>(() =>
                TopLevelExceptionHandler.RunWithExceptionLogging(() => { throw new ApplicationException("boom"); },
                                                                 "Error: {0}", logger));

            Assert.Equal("boom", e.Message);
            // The exception is formatted into "{0}", so the line begins with its type name and
            // message.
            Assert.StartsWith("Error: System.ApplicationException: boom", logger.Lines[0]);
        }
    }
}
