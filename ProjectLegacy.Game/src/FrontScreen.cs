namespace ProjectLegacy.Game;

/// <summary>
/// The expanded client's front screens. `front` is never assigned before the first frame, so
/// Login must stay the zero value: the game opens on the login screen. Front names the same
/// screen (OpenLobby signs in online when called from it).
/// </summary>
public enum FrontScreen
{
    Login,
    Creation,
    Lobby,
    Playing,
    Front = Login
}
