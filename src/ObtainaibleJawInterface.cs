/*
 * A contract that returns two JawFiltersModel values together as one tuple.
 */
using UnityEngine;

public interface ObtainaibleJawInterface
{
    (JawFiltersModel, JawFiltersModel) getJawModels();
}
