// Namespaces that the code imports with a using directive but declares no type in.
// An empty declaration is enough for those usings to compile.
// CalsaLia.Device.HIDReport and CalsaLia.View.MainWindow are left out on purpose: the first would hide the
// class DeviceReport.HIDReport inside CalsaLia.Device, the second is the MainWindow class.

namespace CalsaLia.DataAccess { }
namespace CalsaLia.Device.Configuration { }
namespace CalsaLia.Device.DeviceManagement.HighEndDevice { }
namespace CalsaLia.Device.DeviceMessage { }
namespace CalsaLia.Device.HIDLibrary { }
namespace CalsaLia.Device.MachineSpecificInfo.ParameterInstance { }
namespace CalsaLia.EnvironmentManagement { }
namespace CalsaLia.Event { }
namespace CalsaLia.Extensions { }
namespace CalsaLia.GlobalConfig { }
namespace CalsaLia.image { }
namespace CalsaLia.MVVM.Services { }
namespace CalsaLia.NavigationService { }
namespace CalsaLia.Pair { }
namespace CalsaLia.TaskManger { }
namespace CalsaLia.Util { }
namespace CalsaLia.Utils { }
namespace CalsaLia.View.Base { }
namespace CalsaLia.View.BasePopup { }
namespace CalsaLia.View.ComponentModel { }
namespace CalsaLia.ViewModel.CompanionModel { }

