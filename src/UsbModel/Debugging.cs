// Debugging aid that Hid.cs creates; it calls nothing on it.
namespace MelreRen.UsbModel
{
  internal class Debugging
  {
  }
}
