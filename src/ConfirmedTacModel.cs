/*
 * Serializable flag recording whether the terms and conditions were accepted.
 */
using System;

[Serializable]
public class ConfirmedTacModel
{
    public bool isTacConfirmed;

    public ConfirmedTacModel(bool isTacConfirmed){
        this.isTacConfirmed = isTacConfirmed;
    }
}
