namespace Jack_Kinect.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Runtime.Loader;
    using System.Text;
    using Xunit;

    /// <summary>
    /// Writes through SharedMemory.Instance, one object for the whole run, and reads the sections
    /// back as another process would, from their POSIX shared memory objects.
    /// </summary>
    public class SharedMemoryTests
    {
        private static string Read(string section)
        {
            return Encoding.Unicode.GetString(File.ReadAllBytes("/dev/shm/" + section));
        }

        private static int MappedSections()
        {
            return File.ReadLines("/proc/self/maps").Count(l => l.Contains("/dev/shm/Local_Jack_"));
        }

        /// <summary>A fresh load of the assembly gets an instance of its own beside the shared one.</summary>
        private static Type FreshType(AssemblyLoadContext context)
        {
            return context.LoadFromAssemblyPath(typeof(SharedMemory).Assembly.Location).GetType(typeof(SharedMemory).FullName);
        }

        [Fact]
        public void SpeechCommandCarriesCountThatMovesOnWhenRepeated()
        {
            SharedMemory.Instance.WriteSpeechCommand(7);
            string[] first = Read("Local_Jack_Speech").Split(' ');
            SharedMemory.Instance.WriteSpeechCommand(7);

            Assert.Equal("7", first[1]);
            Assert.StartsWith((uint.Parse(first[0]) + 1) + " 7       ", Read("Local_Jack_Speech"));
        }

        [Fact]
        public void SkeletonFrameCarriesCountLengthAndValues()
        {
            SharedMemory.Instance.WriteSkeletonData(new[] { 0.5f, -1.25f, 2f });
            string text = Read("Local_Jack_SkelData");
            uint count = uint.Parse(text.Split(' ')[0]);
            SharedMemory.Instance.WriteSkeletonData(new float[0]);
            string empty = Read("Local_Jack_SkelData");

            // Sixty values of ten characters and more fill the section, and nothing lands past its 1024 bytes.
            var map = (IntPtr)typeof(SharedMemory).GetField("skelDataFileMap", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(SharedMemory.Instance);
            Marshal.WriteInt16(map, 1024, 0);
            SharedMemory.Instance.WriteSkeletonData(Enumerable.Repeat(-0.12345679f, 60).ToArray());

            Assert.StartsWith($"{count} 3 {0.5f} {-1.25f} {2f} ", text);
            Assert.StartsWith($"{count + 1} 0 ", empty);
            Assert.StartsWith($"{count + 2} 60 {-0.12345679f} ", Read("Local_Jack_SkelData"));
            Assert.Equal(0, Marshal.ReadInt16(map, 1024));
        }

        [Fact]
        public void FirstUseMapsBothSectionsAndDisposeReleasesThem()
        {
            var context = new AssemblyLoadContext(null, true);
            Type type = FreshType(context);
            int before = MappedSections();

            var instance = (IDisposable)type.GetProperty("Instance").GetValue(null);
            int opened = MappedSections();
            instance.Dispose();
            context.Unload();

            Assert.Equal(before + 2, opened);
            Assert.Equal(before, MappedSections());
        }

        [Fact]
        public void SectionThatCannotBeCreatedFailsFirstUseWithTheMappingsErrorCode()
        {
            // A directory where the speech section's object goes makes its mapping fail. The object
            // that the shared instance maps is set aside meanwhile and put back under its name.
            string path = "/dev/shm/Local_Jack_Speech", aside = path + ".aside";
            bool existed = File.Exists(path);
            if (existed) File.Move(path, aside);
            Directory.CreateDirectory(path);
            var context = new AssemblyLoadContext(null, true);
            try
            {
                Type type = FreshType(context);
                var error = Assert.Throws<TargetInvocationException>(() => type.GetProperty("Instance").GetValue(null));

                var failure = Assert.IsType<TypeInitializationException>(error.InnerException);
                Assert.Equal("SpeechFileHandle Open/Create error: 22", failure.InnerException.Message);
            }
            finally
            {
                Directory.Delete(path);
                if (existed) File.Move(aside, path);
                context.Unload();
            }
        }
    }
}
