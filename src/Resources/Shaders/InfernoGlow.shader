Shader "Inferno/Glow" { }
