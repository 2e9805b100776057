// Stand-in for the PowerShell 5.1 members that PowerShellStandard.Library (the reference assembly
// of System.Management.Automation) leaves out: Pipeline, Runspace.CreatePipeline and
// RunspaceInvoke, as LyncServer (005) calls them. A Pipeline runs its commands through a
// PowerShell instance on the runspace it was created from.
using System.Collections.ObjectModel;

namespace System.Management.Automation.Runspaces
{
    public class Pipeline
    {
        private readonly Runspace m_Runspace;

        internal Pipeline(Runspace runspace)
        {
            m_Runspace = runspace;
        }

        public Collection<Command> Commands { get; } = new Collection<Command>();

        public Collection<PSObject> Invoke()
        {
            using (PowerShell powerShell = PowerShell.Create())
            {
                powerShell.Runspace = m_Runspace;
                foreach (Command command in Commands)
                {
                    powerShell.Commands.AddCommand(command);
                }
                return powerShell.Invoke();
            }
        }
    }

    public static class RunspacePipelineExtensions
    {
        public static Pipeline CreatePipeline(this Runspace runspace)
        {
            return new Pipeline(runspace);
        }
    }

    public class RunspaceInvoke
    {
        public RunspaceInvoke(Runspace runspace)
        {
            Runspace = runspace;
        }

        public Runspace Runspace { get; }
    }
}
