// Namespaces that using lines name and that hold no types of their own: the shared UI kit
// lives in BrabeVik and BrabeVik.UI (imported everywhere from BrabeVik.csproj).
namespace BrabeVik.UI.Controls { }
namespace BrabeVik.UI.Dialogs.Export { }
namespace BrabeVik.UiSystem { }
namespace BrabeVik.Core.Solar.History { }
namespace BrabeVik.Views.DaylightStudy { }
