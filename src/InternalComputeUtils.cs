using g3;
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;

public static class InternalComputeUtils
{
	/// <summary>
	/// Circle through three 2D points. Collinear points make the denominators zero, giving infinite
	/// or NaN centre and radius.
	/// </summary>
	public static Circle2d findCircle(float x1, float y1, float x2, float y2, float x3, float y3)
    {
        float x12 = x1 - x2;
        float x13 = x1 - x3;

        float y12 = y1 - y2;
        float y13 = y1 - y3;

        float y31 = y3 - y1;
        float y21 = y2 - y1;

        float x31 = x3 - x1;
        float x21 = x2 - x1;

        //x1^2 - x3^2
        float sx13 = (float)(Math.Pow(x1, 2) - Math.Pow(x3, 2));

        // y1^2 - y3^2
        float sy13 = (float)(Math.Pow(y1, 2) - Math.Pow(y3, 2));

        float sx21 = (float)(Math.Pow(x2, 2) - Math.Pow(x1, 2));
        float sy21 = (float)(Math.Pow(y2, 2) - Math.Pow(y1, 2));

        float f = ((sx13) * (x12) + (sy13) *
            (x12) + (sx21) * (x13) +
            (sy21) * (x13)) / (2 *
            ((y31) * (x12) - (y21) * (x13)));
        float g = ((sx13) * (y12) + (sy13) * (y12) +
            (sx21) * (y13) + (sy21) * (y13)) /
            (2 * ((x31) * (y12) - (x21) * (y13)));

        // Solves for the constant term by substituting point 1 into the general circle equation.
        float c = -(float)Math.Pow(x1, 2) - (float)Math.Pow(y1, 2) - 2 * g * x1 - 2 * f * y1;

        // eqn of circle be x^2 + y^2 + 2*g*x + 2*f*y + c = 0
        // where centre is (h = -g, k = -f) and radius r
        // as r^2 = h^2 + k^2 - c
        float h = -g;
        float k = -f;
        float sqr_of_r = h * h + k * k - c;

        // r is the radius
        double r = Math.Round(Math.Sqrt(sqr_of_r), 5);

        Debug.Log("Centre = (" + h + "," + k + ")");
        Debug.Log("Radius = " + r);

        return new Circle2d(new Vector2d(h, k), r);
    }
}
