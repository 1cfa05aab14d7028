// Stand-in for the maker's framework: namespaces that the project imports without using anything
// from them. A namespace with no type does not cross an assembly, so each project that imports
// them compiles this file itself.
namespace Alnedex.Runtime { }
namespace Alnedex.Collections { }
namespace Alnedex.GUI { }
namespace Alnedex.GUI.WinForm { }
namespace Alnedex.DataProcessing { }
namespace Alnedex.Drawing { }
namespace Alnedex.AppExtension { }
namespace Alnedex.Specialized { }
namespace Alnedex.Extension { }
namespace General { }
