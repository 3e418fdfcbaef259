// Stand-in for the app's own namespaces that files import but whose contents the code does not use.

namespace Scripts.State.Stages { }
namespace Scripts.State.Controllers { }
namespace Context { }
namespace DentObjModel { }
namespace DentObjView { }
namespace DesignManager { }
namespace FilenameHolder { }
namespace Project.Structure { }
namespace Assets.TeldeZo.Script.Services { }
namespace Assets.Scripts.Exports { }
namespace ExtensionMethods { }
namespace TeldeZoApp.Audit { }
