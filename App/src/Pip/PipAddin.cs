/*
 * Declares the Pip add-in type, which adds nothing to its PipProductAddin base class.
 */
using Pelmezo.Addin;
using Pelmezo.Graphics;

namespace Pip
{
    public class PipAddin : PipProductAddin
    {
        public PipAddin()
        {
        }

        public PipAddin(Application application) : base(application)
        {
        }
    }
}
