// Stand-in for the PowerShell 5.1 members that PowerShellStandard.Library (the reference assembly
// of System.Management.Automation) leaves out: Pipeline with its error reader,
// Runspace.CreatePipeline and RunspaceInvoke, as LyncServer (005) calls them. A Pipeline runs its
// commands through a PowerShell instance on the runspace it was created from; the error records
// they write go to its Error reader.
using System.Collections.Generic;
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

        public PipelineReader<object> Error { get; } = new PipelineReader<object>();

        public Collection<PSObject> Invoke()
        {
            using (PowerShell powerShell = PowerShell.Create())
            {
                powerShell.Runspace = m_Runspace;
                foreach (Command command in Commands)
                {
                    powerShell.Commands.AddCommand(command);
                }
                Collection<PSObject> results = powerShell.Invoke();
                foreach (ErrorRecord record in powerShell.Streams.Error)
                {
                    Error.Write(record);
                }
                return results;
            }
        }
    }

    public class PipelineReader<T>
    {
        private readonly Queue<T> m_Items = new Queue<T>();

        internal PipelineReader()
        {
        }

        public int Count => m_Items.Count;

        public T Read()
        {
            return m_Items.Dequeue();
        }

        internal void Write(T item)
        {
            m_Items.Enqueue(item);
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
