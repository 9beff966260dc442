// Namespaces the module imports whose types it does not use yet.
namespace Galvolia.ProjectSystem
{
}

namespace Galvolia.Engine.Expressions
{
}

namespace Galvolia.NodeGraph.Editors
{
}
