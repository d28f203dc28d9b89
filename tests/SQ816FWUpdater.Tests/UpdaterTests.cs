/*
 * Exercises small helpers of the updater with xUnit: the order Prepend and Append give,
 * DelegateCommand execution, its predicate and change notification, and CmdLineWrapper on a
 * missing executable and on a full flashing run. The tests share no state, and the flashing test
 * creates its own temporary firmware file and deletes it in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SQ816FWUpdater.Tests
{
    public class UpdaterTests
    {
        [Fact]
        public void PrependPutsTheElementFirstAndAppendLast()
        {
            var args = new[] { "-ver", "-vid" };

            Assert.Equal(new[] { "extra", "-ver", "-vid" }, args.Prepend("extra").ToArray());
            Assert.Equal(new[] { "-ver", "-vid", "extra" }, args.Append("extra").ToArray());
        }

        [Fact]
        public void DelegateCommandExecutesAndFollowsItsPredicate()
        {
            var runs = 0;
            var allowed = false;
            var free = new DelegateCommand(() => runs++);
            // The predicate is evaluated at each CanExecute call, so setting allowed after
            // construction flips the result checked below.
            var guarded = new DelegateCommand(() => runs++, () => allowed);

            free.Execute(null);
            Assert.Equal(1, runs);
            Assert.True(free.CanExecute(null));
            Assert.False(guarded.CanExecute(null));
            allowed = true;
            Assert.True(guarded.CanExecute(null));
        }

        [Fact]
        public void DelegateCommandNotifyRaisesCanExecuteChanged()
        {
            var cmd = new DelegateCommand(() => { });
            Object sender = null;
            cmd.CanExecuteChanged += (s, e) => sender = s;

            // Notify should raise CanExecuteChanged with the command itself as sender.
            cmd.Notify();

            Assert.Same(cmd, sender);
        }

        [Fact]
        public void RunFailsWhenTheToolIsMissing()
        {
            Assert.False(new CmdLineWrapper("no_such_fw_update.exe", "-ver").Run());
        }

        [Fact]
        public void FlashingRunsTheToolToTheEnd()
        {
            // A Guid keeps the name unique per run, and the spaces in the name are why the path is
            // quoted below.
            var firmware = Path.Combine(Path.GetTempPath(), "SQ816 firmware " + Guid.NewGuid() + ".hex");
            // 1000 zero bytes give the tool a non-empty file to program and verify.
            File.WriteAllBytes(firmware, new Byte[1000]);
            try
            {
                var tool = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fw_update.exe");
                var proc = new CmdLineWrapper(tool, "-e", "-w", "-v", "-vid", "0x1234", "-pid", "0x5678",
                                              "-ix", "\"" + firmware + "\"");

                Assert.True(proc.Run());
                String line, last = null;
                // Reads standard output to its end, keeping only the final line.
                while ((line = proc.StdOut.ReadLine()) != null)
                    last = line;
                // Waits for the process to exit before its exit code is checked.
                proc.Proc.WaitForExit();

                Assert.Equal("Operation successfully completed.", last);
                Assert.Equal(0, proc.ExitCode);
            }
            finally
            {
                File.Delete(firmware);
            }
        }
    }
}
