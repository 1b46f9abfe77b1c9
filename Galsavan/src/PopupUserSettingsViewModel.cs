using System.Linq;
using GalsavanData.Dalverex.Entities;
using GalsavanData.UserManagement.Entities;
using ObnoNix.Models;
using ZalvoVel.Extensions;

namespace Galsavan
{
    /// <summary>
    /// View model of the own-profile popup: a fresh copy of the logged-in user, the user list for
    /// the duplicate checks, and, for a remote account, the staff members that can be assigned.
    /// </summary>
    public sealed class PopupUserSettingsViewModel : ViewModelBase
    {
        private GalsavanUser _User;
        private GalsavanUserCollection _Users;
        private GalsavanUserCollection _AssignedUsers;
        private DalverexProfession _Profession;
        private DalverexDiscipline _Discipline;

        public PopupUserSettings View { get; private set; }

        public GalsavanUser User
        {
            get { return _User; }
            set { Set(ref _User, value); }
        }

        public GalsavanUserCollection Users
        {
            get { return _Users; }
            set { Set(ref _Users, value); }
        }

        public GalsavanUserCollection AssignedUsers
        {
            get { return _AssignedUsers; }
            set { Set(ref _AssignedUsers, value); }
        }

        public DalverexProfession Profession
        {
            get { return _Profession; }
            set { Set(ref _Profession, value); }
        }

        public DalverexDiscipline Discipline
        {
            get { return _Discipline; }
            set { Set(ref _Discipline, value); }
        }

        public PopupUserSettingsViewModel(PopupUserSettings view)
        {
            View = view;
            Users = Singletons.Session.UserManagementClient.GetUsers();
            // A copy from the database is edited, so closing without saving leaves the session's
            // user untouched.
            User = Singletons.Session.UserManagementClient.GetUser(Singletons.Session.Current.User.Id);

            // As in the user popup, only users of the other kind can be assigned.
            AssignedUsers = new GalsavanUserCollection(Users.Where(u => u.IsVidal != User.IsVidal));
            AssignedUsers.ForEach(user => user.IsChecked = User.AssignedUsers.FindById(user.Id) != null);

            if (User.IsVidal)
            {
                Profession = DataLookup.GetProfession(User.ProfessionId);
                Discipline = DataLookup.GetDiscipline(User.DisciplineId);
            }
        }
    }
}
