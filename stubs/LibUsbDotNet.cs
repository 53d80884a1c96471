// Stand-in for the LibUsbDotNet library, which no package registry here serves. src/UpData.cs
// imports these namespaces but calls nothing in them, so empty declarations satisfy its usings.
namespace LibUsbDotNet { }
namespace LibUsbDotNet.Main { }
namespace LibUsbDotNet.WinUsb { }
namespace LibUsbDotNet.LibUsb { }
