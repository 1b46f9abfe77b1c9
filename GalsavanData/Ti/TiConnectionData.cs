namespace GalsavanData.Ti
{
    /// <summary>
    /// Login of one easyTI installation (user and password of its REST interface).
    /// </summary>
    public class TiConnectionData
    {
        public TiConnectionData(string username, string password)
        {
            Username = username;
            Password = password;
        }

        public string Username { get; set; }

        public string Password { get; set; }
    }
}
