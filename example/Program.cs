// Writes a speech command and a skeleton frame into the shared sections:
// dotnet run --project example -- <command> [value ...]
using System.Globalization;
using System.Linq;
using Jack_Kinect;

SharedMemory.Instance.WriteSpeechCommand(int.Parse(args[0]));
SharedMemory.Instance.WriteSkeletonData(args.Skip(1).Select(a => float.Parse(a, CultureInfo.InvariantCulture)).ToArray());
SharedMemory.Instance.Dispose();
