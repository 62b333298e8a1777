using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    /* 
     * Reflects different possible states of z working distance linkage and on/off state of xtui
     * */
    [DataContract]
    public enum ZWDLinkState
    {
        /// <summary>
        /// Unknown is explicitly 0, so a default or uninitialised value reads as Unknown rather
        /// than as Unlinked.
        /// </summary>
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        Unlinked,
        [EnumMember]
        Linked
    }
}
