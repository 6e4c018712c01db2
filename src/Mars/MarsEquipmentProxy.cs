/*
 * Declares two event callback signatures: one receives a single Equipment, the other a List of
 * Equipment.
 */
using System.Collections.Generic;
using SI.MarsProxy.Mode;

namespace SI.MarsProxy.Mars
{
    public delegate void OnComplateConnectControllerEventHandler(Equipment equipment);

    public delegate void OnComplateConnectAllControllerEventHandler(List<Equipment> equipments);
}
