/*
 * Contract for selectable objects: selection, deselection callbacks and their Transform.
 */
using UnityEngine;

public interface ISeleccionable
{
    void AlSeleccionar();
    void AlDeseleccionar();
    Transform ObtenerTransform();
}
