namespace Maw.Domain.Core.ViewModels.UserViewModels
{
    /// <summary>A user role: its id and its name ("Administrator", "Editor", "PDF Assigner").</summary>
    public class RoleViewModel
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }
}
