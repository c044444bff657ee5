/*
 * Runs an action under an exception filter that logs any escaping exception before the stack
 * unwinds. GenerateFilter emits, once per type initialization, a dynamic method holding a try
 * block with a filter and a catch, and ExecuteWithFilter calls it. RunWithExceptionHandling logs
 * and then hands the exception to a caller's handler, ending its propagation;
 * RunWithExceptionLogging logs and lets the exception keep propagating. The public overloads build
 * an event-log logger and a file logger, and the internal ones take any loggers.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

namespace BlackBox.Utilities.ExceptionHandling
{
    // This allows filtered exception handling support for C#.
    internal static class TopLevelExceptionHandler
    {
        /// <summary>
        /// Built when the class is first initialized; if emitting fails, every later use of the
        /// class throws TypeInitializationException.
        /// </summary>
        private static readonly Action<Action, Func<Exception, bool>, Action<Exception>> s_filter = GenerateFilter();

        private static Action<Action, Func<Exception, bool>, Action<Exception>> GenerateFilter()
        {
            var name = new AssemblyName("BlackBoxExceptionFilter");
            var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Run);
            var module = assembly.DefineDynamicModule("BlackBoxExceptionFilter");
            // WrapNonExceptionThrows makes the runtime wrap any thrown object that is not an
            // Exception in a RuntimeWrappedException, so the Castclass to Exception in the filter
            // and catch blocks cannot fail.
            assembly.SetCustomAttribute(new CustomAttributeBuilder(
                                            typeof (RuntimeCompatibilityAttribute).GetConstructor(
                                                new Type[0]),
                                            new object[0],
                                            new[]
                                                {typeof (RuntimeCompatibilityAttribute).GetProperty(
                                                    "WrapNonExceptionThrows")},
                                            new object[] {true}));
            assembly.SetCustomAttribute(new CustomAttributeBuilder(typeof (DebuggableAttribute).GetConstructor(
                                                                        new[]
                                                                            {typeof (DebuggableAttribute.DebuggingModes)}),
                                                                   new object[]
                                                                       {
                                                                           DebuggableAttribute.DebuggingModes.
                                                                               IgnoreSymbolStoreSequencePoints
                                                                       }));
            var type = module.DefineType("Filter", TypeAttributes.Public);
            var parameterTypes = new[] {typeof (Action), typeof (Func<Exception, bool>), typeof (Action<Exception>)};
            var method = type.DefineMethod("InvokeWithFilter",
                                           MethodAttributes.Public | MethodAttributes.Static,
                                           typeof (void),
                                           parameterTypes);
            var generator = method.GetILGenerator();
            // Local 0 holds the caught exception so it can be passed to the filter delegate and,
            // in the catch block, to the handler.
            generator.DeclareLocal(typeof (Exception));
            generator.BeginExceptionBlock();
            // Try block: invokes the body delegate, argument 0.
            generator.Emit(OpCodes.Ldarg_0);
            generator.EmitCall(OpCodes.Callvirt, typeof (Action).GetMethod("Invoke"), null);
            // Filter block: the runtime evaluates it during the first pass, before any finally
            // blocks inside the body run, with the thrown object on the stack; the bool returned
            // by the filter delegate, argument 1, decides whether the catch below runs.
            generator.BeginExceptFilterBlock();
            generator.Emit(OpCodes.Castclass, typeof (Exception));
            generator.Emit(OpCodes.Stloc_0);
            generator.Emit(OpCodes.Ldarg_1);
            generator.Emit(OpCodes.Ldloc_0);
            generator.EmitCall(OpCodes.Callvirt, typeof (Func<Exception, bool>).GetMethod("Invoke"), null);
            // Catch block, entered only when the filter returned true: passes the exception to the
            // handler delegate, argument 2, then leaves the protected region, so the exception
            // counts as handled.
            generator.BeginCatchBlock(null);
            generator.Emit(OpCodes.Castclass, typeof (Exception));
            generator.Emit(OpCodes.Stloc_0);
            generator.Emit(OpCodes.Ldarg_2);
            generator.Emit(OpCodes.Ldloc_0);
            generator.EmitCall(OpCodes.Callvirt, typeof (Action<Exception>).GetMethod("Invoke"), null);
            generator.EndExceptionBlock();
            generator.Emit(OpCodes.Ret);
            // Baking the type and binding a delegate to its static method gives a plain call
            // target, so later calls run the emitted code without reflection.
            var returnType = type.CreateType();
            var method2 = returnType.GetMethod("InvokeWithFilter");
            var handler = Delegate.CreateDelegate(typeof (Action<Action, Func<Exception, bool>, Action<Exception>>), method2);
            return (Action<Action, Func<Exception, bool>, Action<Exception>>) handler;
        }

        private static void ExecuteWithFilter(Action body, Func<Exception, bool> filter, Action<Exception> handler)
        {
            s_filter(body, filter, handler);
        }

        private static void ExecuteWithFilter(Action body, Action<Exception> filter)
        {
            // Wraps the observer so the filter always answers false: the exception is seen, then
            // the runtime keeps searching outer handlers, and the null handler is never called
            // because the catch block is never entered.
            ExecuteWithFilter(body, exception =>
                                        {
                                            filter(exception);
                                            return false;
                                        },
                              null);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
                         Justification = "Catching an Exception object here because this is the top-level exception handler.")]
        public static void RunWithExceptionHandling(Action actionToExecute, Action<Exception> handler,
                                                    string eventLogSource, string errorLogDirectory,
                                                    string errorTextTemplate = null)
        {
            // Both loggers are created before the action runs, so a FileLogger without a directory
            // already picks and creates its folder and fixes its file name here; an exception from
            // that setup is outside the filter and reaches the caller directly.
            var loggers = new ILogger[] {new EventLogLogger(eventLogSource), new FileLogger(errorLogDirectory)};
            RunWithExceptionHandling(actionToExecute, handler, errorTextTemplate, loggers);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
                         Justification = "Catching an Exception object here because this is the top-level exception handler.")]
        internal static void RunWithExceptionHandling(Action actionToExecute, Action<Exception> handler,
                                                      string errorTextTemplate = null, params ILogger[] loggers)
        {
            ExecuteWithFilter(actionToExecute, ex =>
                                                   {
                                                       // ex is formatted through its ToString output, which
                                                       // includes the type, message and stack trace; a
                                                       // custom template needs a {0} placeholder for it. If
                                                       // formatting throws, the runtime treats the filter's
                                                       // failure as a false result, so nothing is logged
                                                       // and the catch is skipped.
                                                       var errorText =
                                                           string.Format(CultureInfo.InvariantCulture,
                                                                         errorTextTemplate ??
                                                                         "Fatal exception occurred during application execution. Exception was: {0}",
                                                                         ex);
                                                       // Loggers run in the given order, event log before
                                                       // file for the public overloads; each one's failure
                                                       // is swallowed so a broken logger cannot stop the
                                                       // rest or turn the filter's answer into false.
                                                       foreach (var logger in loggers)
                                                       {
                                                           try
                                                           {
                                                               logger.Log(errorText);
                                                           }
                                                           catch (Exception)
                                                           {
                                                               // We couldn't log through this logger, so we ignore and move on to the next one.
                                                           }
                                                       }

                                                       // True makes the emitted catch block run the
                                                       // handler, which ends propagation unless the handler
                                                       // throws again.
                                                       return true;
                                                   }, handler);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
                         Justification = "Catching an Exception object here because this is the top-level exception handler.")]
        public static void RunWithExceptionLogging(Action actionToExecute, string eventLogSource,
                                                   string errorLogDirectory, string errorTextTemplate = null)
        {
            // Same eager logger setup as in RunWithExceptionHandling.
            var loggers = new ILogger[] {new EventLogLogger(eventLogSource), new FileLogger(errorLogDirectory)};
            RunWithExceptionLogging(actionToExecute, errorTextTemplate, loggers);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
                         Justification = "Catching an Exception object here because this is the top-level exception handler.")]
        internal static void RunWithExceptionLogging(Action actionToExecute, string errorTextTemplate = null,
                                                     params ILogger[] loggers)
        {
            // Because the filter runs before unwinding, the entry is written while the failing
            // frames still exist and before any finally blocks in the action run; afterwards the
            // exception propagates to the caller unchanged.
            ExecuteWithFilter(actionToExecute, ex =>
                                                   {
                                                       var errorText =
                                                           string.Format(CultureInfo.InvariantCulture,
                                                                         errorTextTemplate ??
                                                                         "Fatal exception occurred during application execution. Exception was: {0}",
                                                                         ex);
                                                       foreach (var logger in loggers)
                                                       {
                                                           try
                                                           {
                                                               logger.Log(errorText);
                                                           }
                                                           catch (Exception)
                                                           {
                                                               // We couldn't log through this logger, so we ignore and move on to the next one.
                                                           }
                                                       }
                                                   });
        }
    }
}
