/*
 * Contract letting any object take a damage amount with its attacker.
 */
using UnityEngine;

public interface IRecibirDanio
{
    void RecibirDanio(int danio, GameObject atacante);
}
