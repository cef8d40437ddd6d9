Shader "Inferno/Sprite" { }
