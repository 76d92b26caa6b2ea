/*
 * Namespaces the view model files import but that hold no type of their own yet. A namespace
 * exists for the compiler once it is declared, so the imports resolve without inventing members.
 */
namespace PrintSplitter.App.McpHost { }
namespace PrintSplitter.RuntimeAdmission { }
namespace PrintSplitter.Application.ContentAnalysisEngine { }
namespace PrintSplitter.Application.Diagnostics { }
namespace PrintSplitter.Application.IO { }
namespace PrintSplitter.Application.Localization { }
