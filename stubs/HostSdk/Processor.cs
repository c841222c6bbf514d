// Stand-in for the host's SDK: the base of a processor, and the call by which the host runs one.
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Mongoose.Process
{
    public abstract class Processor
    {
        protected bool IsCancellationRequested { get; private set; }

        public void Cancel()
        {
            IsCancellationRequested = true;
        }

        // The host checks the settings, then runs the processor; an invalid setting throws a ValidationException.
        public IEnumerable<Prompt> Execute()
        {
            Validator.ValidateObject(this, new ValidationContext(this), true);
            return Execute_Subclass();
        }

        protected abstract IEnumerable<Prompt> Execute_Subclass();
    }

    public interface ILongRunningProcess
    {
    }

    public class Prompt
    {
    }
}
