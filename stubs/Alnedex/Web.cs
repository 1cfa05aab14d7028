// Stand-in for the maker's framework: the page contract and the sign-in state of the web manager.
namespace Alnedex.Web
{
    public interface ISmPage
    {
        void InitPage();
        void DrawPage();
        void BindData();
    }
}

namespace Alnedex.Web.Controls
{
    public enum LoginState { NotLogin, Login }
}
