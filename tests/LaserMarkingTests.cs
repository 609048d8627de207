/*
 * Tests the laser-marking project object and the marking user control using job files written to a
 * temporary folder. The constructor creates the folder and Dispose deletes it with its contents;
 * xUnit builds a new instance for each test, so each test gets its own folder. Job writes the
 * given lines to one job file and returns its path. LoadedProject builds on Job to give a project
 * holding two text entities and a barcode. The tests check load results, that marking blocks until
 * it ends or times out, text replacement in named entities, and the control's program start,
 * rotation and shutdown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using AxSkyMarkClientCtrlLib;
using Welvaren.LaserMarkingProject;
using Xunit;

namespace Welvaren.Tests
{
    public class LaserMarkingTests : IDisposable
    {
        /// <summary>
        /// The Guid in "N" format gives 32 hex digits with no dashes, so runs and instances never
        /// share a folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "laser-" + Guid.NewGuid().ToString("N"));

        public LaserMarkingTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // The delete is recursive, so it also removes the job file and the marker script
            // written during a test.
            Directory.Delete(dir, true);
        }

        private string Job(params string[] lines)
        {
            // The file name is fixed, so each call overwrites the job written by the previous call
            // in the same test.
            string path = Path.Combine(dir, "plate.job");
            File.WriteAllLines(path, lines);
            return path;
        }

        private AWXLaserMarkingProject LoadedProject(string snText = "A1")
        {
            var project = new AWXLaserMarkingProject();
            // The job holds text entities SN and DATE and a barcode named QR. snText sets the
            // length of the SN text: tests pass 10 characters for a marking that lasts a while and
            // 100 for one that outlasts a short timeout. The Assert makes a failed load stop the
            // test here.
            Assert.True(project.LoadJob(Job("text SN " + snText, "text DATE 2026", "barcode QR code")));
            return project;
        }

        private static AxSkyMarkClientCtrl Control(AWXLaserMarkingUC uc)
        {
            // The control is expected to be the first child of the user control, and the cast
            // fails otherwise.
            return (AxSkyMarkClientCtrl)uc.Controls[0];
        }

        [Fact]
        public void ProjectInitAndLoadJob()
        {
            // Current is a shared instance; Init must succeed before a job is loaded through it.
            var project = AWXLaserMarkingProject.Current;
            Assert.True(project.Init());
            Assert.True(project.LoadJob(Job("text SN 1")));
            // Both a path with no file and a job whose only line is a circle entry must be
            // rejected.
            Assert.False(project.LoadJob(Path.Combine(dir, "missing.job")));
            Assert.False(project.LoadJob(Job("circle C1 1")));
        }

        [Fact]
        public void ProjectStartLaserMarkingReturnsWhenMarkingEnds()
        {
            // The ten-character SN makes StartLaserMarking block for at least 200 ms. When it
            // returns, SmIsMarking reports 0, so the call waits for the end of marking rather than
            // for its start.
            var project = LoadedProject(new string('x', 10));
            var watch = Stopwatch.StartNew();
            project.StartLaserMarking();
            Assert.Equal(0, project.skymark.SmIsMarking());
            Assert.True(watch.ElapsedMilliseconds >= 200);
        }

        [Fact]
        public void ProjectStartLaserMarkingWithTimeout()
        {
            // A two-character job finishes within a limit of 2.0. A 100-character job exceeds 0.3,
            // so the call returns false while the device still reports marking (1).
            Assert.True(LoadedProject().StartLaserMarking(2.0));
            var project = LoadedProject(new string('x', 100));
            Assert.False(project.StartLaserMarking(0.3));
            Assert.Equal(1, project.skymark.SmIsMarking());

            var empty = new AWXLaserMarkingProject();
            // A job made only of a comment line loads, but it has nothing to mark, so both
            // overloads return false.
            Assert.True(empty.LoadJob(Job("# nothing to mark")));
            Assert.False(empty.StartLaserMarking(2.0));
            Assert.False(empty.StartLaserMarking());
        }

        [Fact]
        public void ProjectChanageContextOne()
        {
            var project = LoadedProject();
            // The new text is read back from the device entity, so the change reaches the device
            // and not only the project.
            Assert.True(project.ChanageContext("SN", "B2"));
            Assert.Equal("B2", project.skymark.GetEntityText("SN"));
            // A barcode entity is refused, as is a name that no entity has.
            Assert.False(project.ChanageContext("QR", "B2"));
            Assert.False(project.ChanageContext("NONE", "B2"));
        }

        [Fact]
        public void ProjectChanageContextMany()
        {
            var project = LoadedProject();
            Assert.True(project.ChanageContext(new[] { "SN", "DATE" }, new[] { "B2", "2027" }));
            Assert.Equal("B2", project.skymark.GetEntityText("SN"));
            Assert.Equal("2027", project.skymark.GetEntityText("DATE"));

            // Two names with one value fail before any change, so SN keeps B2.
            Assert.False(project.ChanageContext(new[] { "SN", "DATE" }, new[] { "C3" }));
            Assert.Equal("B2", project.skymark.GetEntityText("SN"));

            // Names are applied in order until one fails. SN becomes D4, NONE fails, and DATE,
            // which comes after it, keeps 2027.
            Assert.False(project.ChanageContext(new[] { "SN", "NONE", "DATE" }, new[] { "D4", "x", "2028" }));
            Assert.Equal("D4", project.skymark.GetEntityText("SN"));
            Assert.Equal("2027", project.skymark.GetEntityText("DATE"));

            // A null name array returns false instead of throwing.
            Assert.False(project.ChanageContext(null, new[] { "x" }));
        }

        [Fact]
        public void ControlShowLaserMarkingStartsProgramAndHidesIt()
        {
            string marker = Path.Combine(dir, "started");
            string exe = Path.Combine(dir, "marker.sh");
            // The script only creates the marker file, so the file appearing proves the program
            // was started. chmod makes the script executable.
            File.WriteAllText(exe, "#!/bin/sh\ntouch '" + marker + "'\n");
            Process.Start("chmod", "+x " + exe).WaitForExit();
            var uc = new AWXLaserMarkingUC();

            // Passing true starts the program and leaves the embedded application hidden (AppShown
            // false).
            uc.ShowLaserMarking(true, exe);
            Assert.False(Control(uc).AppShown);
            // Polls up to 50 times, 100 ms apart, giving the started program about five seconds to
            // create the marker.
            for (int i = 0; i < 50 && !File.Exists(marker); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(File.Exists(marker));

            // Passing false shows the embedded application again.
            uc.ShowLaserMarking(false, exe);
            Assert.True(Control(uc).AppShown);
        }

        [Fact]
        public void ControlJobs()
        {
            // The control is shared, and this test ends by shutting it down, so IsRunning is false
            // afterwards.
            var uc = AWXLaserMarkingUC.Current;
            Assert.True(uc.IsRunning());
            Assert.False(uc.LoadJob(Path.Combine(dir, "missing.job")));
            Assert.True(uc.LoadJob(Job("text SN " + new string('x', 10), "text DATE 2026", "barcode QR code")));
            // Of the job's three entities, two are counted.
            Assert.Equal(2, uc.GetCountEntity());

            var watch = Stopwatch.StartNew();
            uc.StartLaserMarking();
            // As with the project, the call blocks until the ten-character marking ends.
            Assert.True(watch.ElapsedMilliseconds >= 200);
            Assert.True(uc.StartLaserMarking(2.0));

            // After SN gets 100 characters, a limit of 0.3 is too short and StartLaserMarking
            // returns false.
            Assert.True(uc.ChanageContext("SN", new string('y', 100)));
            Assert.False(uc.StartLaserMarking(0.3));
            Assert.False(uc.ChanageContext("QR", "x"));
            Assert.True(uc.ChanageContext(new[] { "SN", "DATE" }, new[] { "B2", "2027" }));
            Assert.Equal("2027", Control(uc).GetEntityText("DATE"));
            // One name with two values is refused.
            Assert.False(uc.ChanageContext(new[] { "SN" }, new[] { "B2", "2027" }));

            // An empty name is accepted for rotation. QR is accepted here although ChanageContext
            // refuses it, and an unknown name fails.
            Assert.True(uc.ChanageRotation("", 0, 0, 90, true, true));
            Assert.True(uc.ChanageRotation("QR", 1, 2, 45, false, false));
            Assert.False(uc.ChanageRotation("NONE", 0, 0, 90, true, true));

            // A comment-only job loads, but both StartLaserMarking overloads then return false.
            Assert.True(uc.LoadJob(Job("# nothing to mark")));
            Assert.False(uc.StartLaserMarking(2.0));
            Assert.False(uc.StartLaserMarking());

            // Both calls are expected to return 0. After shutdown IsRunning is false.
            Assert.Equal(0, uc.LaserPreHeat());
            Assert.Equal(0, uc.ShutDownLaserMarking());
            Assert.False(uc.IsRunning());
        }
    }
}
