/*
 * The RPC names the census treats as the game's own, and the names of mods' RPCs it can put a
 * name to. Vanilla holds the connection and routed RPC names that this project's code and the
 * game it runs in use and register; Mods is read as name/mod pairs and is empty here.
 */
namespace Valheim_Serverside.Features
{
	public static class RpcNames
	{
		public static readonly string[] Vanilla =
		{
			// on the connection
			"PeerInfo", "Disconnect", "Error", "CharacterID", "RefPos", "RoutedRPC", "ZDOData",
			// routed, on no object
			"DestroyZDO", "ShowMessage",
			// routed, on an object
			"FlashShield", "RequestControl", "OnDeath", "RPC_HealthChanged", "RPC_Damage", "Hit", "RPC_Hit", "RPC_Remove", "RPC_Repair", "RPC_SetTag",
			"RPC_ApplyOperation", "SetAggravated", "ToggleEnabled", "RPC_RequestOpen", "RPC_OpenResponse", "RPC_RequestStack", "RPC_StackResponse",
			"RPC_RequestTakeAll", "RPC_TakeAllResponse", "RPC_RequestDenied", "RPC_RequestOwn", "RPC_Pick", "RPC_EmptyProcessed",
			"RPC_RemoveDoneItem", "RPC_ToggleOn", "RPC_Tap", "RPC_Extract", "RPC_RequestIncinerate", "RPC_DropItem", "RPC_DropItemByName",
			"RPC_DestroyAttachment", "RPC_SetPose", "RPC_Shoot", "RPC_SetLoadedVisual", "RPC_OnLegUse"
		};

		/// <summary>Name, mod, name, mod, ...</summary>
		public static readonly string[] Mods = { };
	}
}
