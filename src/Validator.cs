/*
 * Static checks for sign-up and reset input: a password needs at least six characters, and an
 * email must match a fixed regular expression.
 */
using UnityEngine;

public class Validator
{
    public static bool isPasswordValid(string password){
        if(password == null) return false;

        return password.Length > 5;
    }

    public static bool isEmailValid(string email){
        return System.Text.RegularExpressions.Regex.IsMatch(email,@"^([\w-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([\w-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$");
    }
}
